/*
 * Runs the touchpad coverage check, wires the storage speed benchmark and records a microphone
 * start failure during the webcam step. Each path writes its verdict into the shared `_current`
 * test entry, then updates the status badge and saves the session. The touchpad handler
 * accumulates visited grid cells in `_touchCells` and latches the button flags across pointer
 * events. The speed handler awaits `_storageService.BenchmarkAsync` with its controls locked, and
 * the microphone path marshals onto the UI thread through `Dispatcher.Invoke`.
 */
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Net.NetworkInformation;
using System.Management;
using System.Printing;
using System.Text.Json;
using Lorvimex.EquipmentTest.Models;
using Lorvimex.EquipmentTest.Services;

namespace Lorvimex.EquipmentTest;

public partial class MainWindow : Window
{
    /// <summary>
    /// Immutable record of one test's id, status, detail and optional start and completion times.
    /// </summary>
    private sealed record SessionTest(
        string Id,
        TestStatus Status,
        string Detail,
        DateTime? StartedAt,
        DateTime? CompletedAt);

    /// <summary>
    /// Passed and Failed are independent flags, so both stay false until the port is judged.
    /// </summary>
    private sealed class UsbPortResult(int number, string locationKey)
    {
        public int Number { get; } = number;
        public string LocationKey { get; } = locationKey;
        public bool Passed { get; set; }
        public bool Failed { get; set; }
        public string Device { get; set; } = "";
        public DateTime? Timestamp { get; set; }
    }

    private void RenderTouchpadTest(StackPanel panel)
    {
        AddNatural(panel, "O campo abaixo mostra onde o ponteiro passou e quais botões se viram durante o teste.");
        var pad = new Border
        {
            Background = FindBrush("SidebarBackground"),
            BorderBrush = FindBrush("PanelBorder"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Height = 180
        };
        var canvas = new Canvas { Background = Brushes.Transparent };
        var status = new TextBlock
        {
            Text = "Encoste e clique em vários pontos do campo para comprovar a área toda.",
            Foreground = FindBrush("Blue"),
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = FindBrush("WindowBackground"),
            Padding = new Thickness(8, 4, 8, 4)
        };
        canvas.Children.Add(status);
        void Mark(Point p)
        {
            // Maps the pointer onto a 10 × 6 grid of 43 × 40 px cells (60 cells in all), clamped
            // at the edges; for example (100, 85) gives "2:2", and any X past 387 still lands in
            // column 9.
            var cell = $"{Math.Clamp((int)(p.X / 43), 0, 9)}:{Math.Clamp((int)(p.Y / 40), 0, 5)}";
            // `HashSet.Add` returns false for a cell already seen, so each cell draws at most one
            // dot and counts once.
            if (_touchCells.Add(cell))
            {
                var dot = new Ellipse
                {
                    Width = 10, Height = 10, Fill = FindBrush("Purple"), Opacity = 0.45
                };
                // Offsets by half the 10 px size so the dot is centred on the pointer.
                Canvas.SetLeft(dot, p.X - 5);
                Canvas.SetTop(dot, p.Y - 5);
                canvas.Children.Add(dot);
            }
            // Coverage is the share of the 60 cells visited; for example, 36 cells gives 60%.
            _touchpadCoverage = Math.Min(100, (int)(_touchCells.Count / 60.0 * 100));
            status.Text = $"Cobertura: {_touchpadCoverage}% · esquerdo: {(_touchpadLeft ? "OK" : "pendente")} · direito: {(_touchpadRight ? "OK" : "pendente")}";
            _current.Detail = $"Cobertura estimada {_touchpadCoverage}%; botões E:{_touchpadLeft} D:{_touchpadRight}";
            // Needs at least 36 cells plus both buttons; once met, every later move repeats the
            // pass and saves again.
            if (_touchpadCoverage >= 60 && _touchpadLeft && _touchpadRight)
            {
                _current.Status = TestStatus.Passed;
                _current.Detail = $"Touchpad respondeu em {_touchpadCoverage}% da área e nos dois botões";
                status.Foreground = FindBrush("Ok");
                UpdateStatusBadge();
                UpdateProgress();
                SaveSession();
            }
        }
        canvas.MouseMove += (_, e) => Mark(e.GetPosition(canvas));
        canvas.MouseDown += (_, e) =>
        {
            // The `|=` latches each flag, so releasing or pressing other buttons never clears it.
            _touchpadLeft |= e.ChangedButton == MouseButton.Left;
            _touchpadRight |= e.ChangedButton == MouseButton.Right;
            // A click also counts as a visit, so taps without movement still add coverage.
            Mark(e.GetPosition(canvas));
        };
        pad.Child = canvas;
        panel.Children.Add(pad);
    }

    private void HookSpeedTest(StorageScanResult scan, ComboBox volumePicker, Button speedButton, ProgressBar speedProgress, TextBlock speedResult)
    {
        speedButton.Click += async (_, _) =>
        {
            // Does nothing unless a volume is selected; its Key is the path handed to the
            // benchmark.
            if (volumePicker.SelectedItem is not KeyValuePair<string, string> volume) return;

            // Locking the button and picker keeps a second run from starting while this one is
            // awaited; `finally` unlocks them.
            speedButton.IsEnabled = false;
            volumePicker.IsEnabled = false;
            speedProgress.Visibility = Visibility.Visible;
            speedResult.Text = "Preparando arquivo de teste…";

            try
            {
                // Progress runs 0–100, with the lower half for writing and the upper half for
                // reading; for example, 30 shows "Gravando… 60%" and 75 shows "Lendo… 50%".
                var progress = new Progress<int>(value =>
                {
                    speedProgress.Value = value;
                    speedResult.Text = value < 50
                        ? $"Gravando… {value * 2}%"
                        : $"Lendo… {(value - 50) * 2}%";
                });
                var result = await _storageService.BenchmarkAsync(volume.Key, progress);
                // Divides the byte count by 1024 twice to report whole megabytes.
                speedResult.Text = $"Escrita {result.WriteMbps:0.0} MB/s · Leitura {result.ReadMbps:0.0} MB/s · {result.TestBytes / 1024 / 1024} MB em {result.Duration.TotalSeconds:0.0} s";
                speedResult.Foreground = FindBrush(result.Healthy ? "Ok" : "Fail");
                // A slow result fails the test, but a fast one only passes when smartctl ran and
                // reported healthy; otherwise the status is left as is, though still saved.
                if (!result.Healthy)
                {
                    _current.Status = TestStatus.Failed;
                    _current.Detail = $"Desempenho muito baixo em {volume.Key}: escrita {result.WriteMbps:0.0}, leitura {result.ReadMbps:0.0} MB/s";
                }
                else if (scan.SmartCtlAvailable && scan.Healthy)
                {
                    _current.Status = TestStatus.Passed;
                    _current.Detail = $"SMART OK · {volume.Key} escrita {result.WriteMbps:0.0} e leitura {result.ReadMbps:0.0} MB/s";
                }
                UpdateStatusBadge();
                UpdateProgress();
                SaveSession();
            }
            catch (Exception ex)
            {
                // A failure is shown only in the label; `_current` keeps its previous status.
                speedResult.Text = $"Não foi possível medir: {ex.Message}";
                speedResult.Foreground = FindBrush("Fail");
            }
            finally
            {
                // The progress bar is left visible after the run.
                speedButton.IsEnabled = true;
                volumePicker.IsEnabled = true;
            }
        };
    }

    private void MarkMicrophoneUnavailable(string error)
    {
        Dispatcher.Invoke(() =>
        {
            // Ignored unless the current test is the webcam on a notebook; the null-conditional
            // checks also return when `_current` or `_profile` is null.
            if (_current?.Id != "webcam" || _profile?.Kind != EquipmentKind.Notebook) return;

            _microphoneSignal = false;
            _current.Status = TestStatus.Failed;
            // Keeps the camera outcome in the detail, so the failure still reports what the webcam
            // showed.
            _current.Detail = $"Webcam: {(_cameraSignal ? "OK" : "sem confirmação")} · Microfone: falha ao iniciar ({error})";
            // The label is optional; the failure is recorded and saved even without it.
            if (_microphoneText != null)
            {
                _microphoneText.Text = "● MICROFONE SEM SINAL · " + error;
                _microphoneText.Foreground = FindBrush("Fail");
            }
            UpdateStatusBadge();
            SaveSession();
        });
    }
}
