/*
 * Drives the diagnostic wizard in the main window: it picks an equipment profile, builds the
 * ordered list of tests for it, and renders one stage per test into StageHost. StartProfile resets
 * the per-session fields and rebuilds _tests, merging saved statuses back in by test Id. TestsList
 * selection changes set _current, and RenderCurrent tears down the previous stage's devices before
 * building the new one. The visual-inspection stage keeps _visualDefects, _visualNotes and the
 * test Detail string in step, and RestoreVisualInspection parses that same Detail format back when
 * a session is restored. SynchronizePendingAsync and the network handler push saved diagnostics to
 * the portal when a token and network are present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Printing;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Lorvimex.EquipmentTest.Models;
using Lorvimex.EquipmentTest.Services;
using LibreHardwareMonitor.Hardware;



namespace Lorvimex.EquipmentTest;
public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Reports the portal outbox state in PortalSyncText and, when a token and network are
    /// available, flushes it through _portalService. Only a user-requested call shows a dialog on
    /// failure; automatic retries just update the status text.
    /// </summary>
    private async Task SynchronizePendingAsync(bool userRequested = false)
    {
        // Re-entry guard: a network event and a user click can both start a sync, and the second
        // call returns at once. The finally block clears the flag on every exit path, including
        // the early returns.
        if (_portalSyncRunning) return;
        _portalSyncRunning = true;
        try
        {
            var pending = _portalService.PendingCount();
            if (pending == 0)
            {
                PortalSyncText.Text = NetworkInterface.GetIsNetworkAvailable() ? "Nenhum diagnóstico pendente." : "Modo offline · nenhum diagnóstico pendente.";
                PortalSyncText.Foreground = FindBrush(NetworkInterface.GetIsNetworkAvailable() ? "Ok" : "Running");
                return;
            }

            // A missing token is treated like having no network: nothing is sent and the
            // diagnostics stay queued locally.
            if (string.IsNullOrWhiteSpace(_settings.PortalApiToken) || !NetworkInterface.GetIsNetworkAvailable())
            {
                PortalSyncText.Text = $"Modo offline · {pending} diagnóstico(s) salvo(s) aguardando rede.";
                PortalSyncText.Foreground = FindBrush("Running");
                return;
            }

            PortalSyncText.Text = $"Sincronizando {pending} diagnóstico(s)…";
            PortalSyncText.Foreground = FindBrush("Running");
            var result = await _portalService.FlushOutboxAsync(_settings);
            // Connected only clears _offlineMode; a failed flush keeps the current mode and just
            // reports the count still pending.
            if (result.Connected)
            {
                _offlineMode = false;
                PortalSyncText.Text = result.Sent > 0
                    ? $"{result.Sent} diagnóstico(s) sincronizado(s) · {result.Pending} pendente(s)."
                    : "Nenhum diagnóstico pendente.";
                PortalSyncText.Foreground = FindBrush(result.Pending == 0 ? "Ok" : "Running");
                PortalStatusText.Text = $"Portal conectado · {result.Pending} sincronização(ões) pendente(s)";
                PortalStatusText.Foreground = FindBrush("Ok");
            }
            else
            {
                PortalSyncText.Text = $"Modo offline · {result.Pending} diagnóstico(s) salvo(s) · nova tentativa automática.";
                PortalSyncText.Foreground = FindBrush("Running");
            }
        }
        catch (Exception ex)
        {
            PortalSyncText.Text = $"Modo offline · {_portalService.PendingCount()} pendente(s) · {ex.Message}";
            PortalSyncText.Foreground = FindBrush("Running");
            if (userRequested) DarkMessageBox.Show(this, "Os dados continuam salvos neste computador.\n\n" + ex.Message, "Sincronização pendente", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally { _portalSyncRunning = false; }
    }

    /// <summary>
    /// Marshals onto the UI dispatcher before touching any controls. On reconnect the lots are
    /// refreshed before the outbox is flushed, and each step is awaited so the two never overlap.
    /// </summary>
    private void NetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) => Dispatcher.InvokeAsync(async () =>
    {
        if (!e.IsAvailable)
        {
            PortalStatusText.Text = $"Modo offline · {_portalService.PendingCount()} sincronização(ões) pendente(s)";
            PortalStatusText.Foreground = FindBrush("Running");
            return;
        }
        await RefreshPortalLotsAsync(false);
        await SynchronizePendingAsync(false);
    });

    private void LotSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Persists the chosen lot at once so it survives a restart; a failed save is swallowed so
        // the selection itself still succeeds.
        _settings.SelectedRecoveryBatchId = SelectedLotId;
        try { _settingsService.Save(_settings); } catch { }
    }

    /// <summary>
    /// Starts a fresh session, or rebuilds one when restoredTests is given. In that case the
    /// existing _sessionId is kept and the saved start time is reused.
    /// </summary>
    private void StartProfile(EquipmentProfile profile, IEnumerable<SessionTest>? restoredTests = null, DateTime? restoredStartedAt = null)
    {
        if (restoredTests is null) _sessionId = Guid.NewGuid();
        _diagnosticStartedAt = restoredStartedAt ?? DateTime.Now;
        _diagnosticCompletedAt = null;
        _profile = profile;
        _usbPorts.Clear();
        _pressedKeys.Clear();
        _touchCells.Clear();
        _visualDefects.Clear();
        _autoAdvancedTests.Clear();
        _visualNotes = "";
        _touchpadCoverage = 0;
        _touchpadLeft = _touchpadRight = false;
        _lastFanReadings = Array.Empty<SensorReading>();
        _lastTemperatureReadings = Array.Empty<SensorReading>();
        _componentOriginsConfirmed = false;
        _batteryDecisionMade = false;
        // Battery results are cleared only for non-notebook profiles; a notebook keeps whatever
        // battery measurement is already held.
        if (profile.Kind != EquipmentKind.Notebook)
        {
            _batteryRuntimeMinutes = null;
            _batteryTestProfile = "";
            _batteryRuntimeEstimated = false;
            _batteryTestedAt = null;
        }
        _processorOrigin = _memoryOrigin = _storageOrigin = "Não confirmado";
        _completionPrintPromptShown = false;
        _tests.Clear();
        // Each freshly created test takes Status, Detail and timing from the saved test with the
        // same Id. Saved tests whose Id no longer exists for this profile are dropped.
        foreach (var test in CreateTests(profile.Kind))
        {
            var saved = restoredTests?.FirstOrDefault(t => t.Id == test.Id);
            if (saved is not null)
            {
                test.Status = saved.Status;
                test.Detail = saved.Detail;
                test.RestoreTiming(saved.StartedAt, saved.CompletedAt);
                // Runs after _visualDefects.Clear() above, so the checkboxes reflect only the
                // restored Detail.
                if (test.Id == "visual") RestoreVisualInspection(saved.Detail);
            }
            _tests.Add(test);
        }
        SelectionView.Visibility = Visibility.Collapsed;
        WizardView.Visibility = Visibility.Visible;
        Footer.Visibility = Visibility.Visible;
        HeaderEquipment.Visibility = Visibility.Visible;
        ChangeEquipmentButton.Visibility = Visibility.Visible;
        HeaderTypeText.Text = profile.Name;
        HeaderAssetText.Text = $"Equipamento #{AssetCode}";
        // Opens on the first Pending or Running test. FindIndex returns -1 when every test is
        // finished, and Math.Max turns that into 0, the first test.
        TestsList.SelectedIndex = Math.Max(0, _tests.ToList().FindIndex(t => t.Status is TestStatus.Pending or TestStatus.Running));
        if (TestsList.SelectedIndex < 0) TestsList.SelectedIndex = 0;
        UpdateProgress();
        StartDiagnosticTimer();
    }

    /// <summary>
    /// Builds the test list for a kind. The 15 base tests get visual inserted at index 0. A
    /// notebook then gets touchpad at index 3, just before keyboard, and battery at index 8, just
    /// before cpu, for 18 tests. A gamer gets psu appended for 17, and any other kind has 16. The
    /// insert indexes depend on the base order, so reordering the base list moves these tests.
    /// </summary>
    private static IEnumerable<TestItem> CreateTests(EquipmentKind kind)
    {
        var list = new List<TestItem>
        {
            New("drivers", "Drivers e dispositivos", "⚙", "Confere dispositivos com erro e abre somente fontes oficiais", "Automático"),
            New("usb", "Portas USB", "🔌", "Detecte controladores e conecte uma unidade de referência", "Automático + confirmação"),
            New("keyboard", "Teclado", "⌨", "Pressione as teclas para validar o layout físico", "Interativo"),
            New("webcam", kind == EquipmentKind.Notebook ? "Webcam + Microfone" : "Webcam", "◉", kind == EquipmentKind.Notebook ? "Imagem ao vivo e nível real do microfone" : "Imagem ao vivo, foco e estabilidade", "Automático"),
            New("fan", "Fan / Cooler", "◌", "Leitura de rotação quando exposta pelo firmware", "Automático + confirmação"),
            New("temperature", "Temperaturas", "♨", "CPU, GPU, placa-mãe e discos em tempo real", "Automático"),
            New("cpu", "Processador / CPU", "◫", "Carga controlada e verificação de estabilidade", "Automático"),
            New("memory", "Memória RAM", "▥", "Leitura e escrita com padrões em bloco protegido", "Automático"),
            New("storage", "SSD / HD", "▤", "SMART detalhado e velocidade sequencial segura", "Automático + benchmark"),
            New("audio", "Alto-falantes L / R", "♫", "Som padrão e tom estéreo por canal", "Interativo"),
            New("power", "Energia / Botão Power", "⏻", "Validação assistida do comportamento de energia", "Assistido"),
            New("pixels", "Pixels da tela", "▦", "Tela branca e preta em modo completo", "Interativo"),
            New("video", "Vídeo e monitores", "▣", "Controladoras e telas ativas; portas físicas por confirmação", "Detecção + confirmação"),
            New("gpu", "Estresse da placa de vídeo", "◆", "Renderização contínua controlada para detectar travamento", "Automático"),
            New("network", "Conectividade de rede", "⌁", "Adaptadores cabeados e Wi-Fi, estado e velocidade", "Automático")
        };
        list.Insert(0, New("visual", "Inspeção visual", "◎", "Estrutura, acabamento, conectores e itens físicos", "Checklist por componente"));
        if (kind == EquipmentKind.Notebook)
        {
            list.Insert(3, New("touchpad", "Touchpad", "✥", "Movimento e botões esquerdo/direito", "Interativo"));
            list.Insert(8, New("battery", "Bateria", "▰", "Nível e estado de carga reportados pelo Windows", "Automático"));
        }
        if (kind == EquipmentKind.Gamer) list.Add(New("psu", "Estabilidade sob carga", "ϟ", "Carga de CPU limitada para observar estabilidade geral", "Carga controlada"));
        return list;
    }

    /// <summary>
    /// Builds a TestItem with Pending as its starting status; Status is never set here.
    /// </summary>
    private static TestItem New(string id, string name, string icon, string subtitle, string mode) => new() { Id = id, Name = name, Icon = icon, Subtitle = subtitle, Mode = mode };

    /// <summary>
    /// Selecting a test starts the diagnostic clock if it was not running and moves a Pending test
    /// to Running. Tests that are already Passed or Failed keep their status, and the session is
    /// saved after each switch.
    /// </summary>
    private void TestsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (TestsList.SelectedItem is not TestItem test) return;
        _diagnosticStartedAt ??= DateTime.Now;
        StartDiagnosticTimer();
        _current = test;
        if (test.Status == TestStatus.Pending) test.Status = TestStatus.Running;
        RenderCurrent();
        UpdateProgress();
        SaveSession();
    }

    /// <summary>
    /// Rebuilds the stage for _current. Camera, microphone, keyboard capture and the power-button
    /// guard are released unless the new test is the one that uses them, and the sensor timer is
    /// always stopped. An Id with no case leaves the stage empty.
    /// </summary>
    private void RenderCurrent()
    {
        if (_current is null) return;
        if (_current.Id != "webcam") { _cameraService.Stop(); _microphoneService.Stop(); }
        if (_current.Id != "keyboard") _keyboardCapture.Stop();
        if (_current.Id != "power") RestorePowerButtonGuard();
        _sensorTimer?.Stop(); _sensorTimer = null;
        CurrentIconText.Text = _current.Icon;
        CurrentTitleText.Text = _current.Name;
        CurrentSubtitleText.Text = $"{_current.Subtitle} · {_current.Mode}";
        // The network test hides the skip button, so it cannot be skipped from this control.
        SkipTestButton.Visibility = _current.Id == "network" ? Visibility.Collapsed : Visibility.Visible;
        UpdateStatusBadge();
        StageHost.Children.Clear();
        switch (_current.Id)
        {
            case "visual": BuildVisualInspectionStage(); break;
            case "drivers": BuildDriverStage(); break;
            case "usb": BuildUsbStage(); break;
            case "keyboard": BuildKeyboardStage(); break;
            case "webcam": BuildWebcamStage(); break;
            case "touchpad": RenderTouchpadTest(StageHost); break;
            case "fan": BuildSensorStage(true); break;
            case "temperature": BuildSensorStage(false); break;
            case "cpu": BuildLoadStage(false); break;
            case "memory": BuildMemoryStage(); break;
            case "storage": BuildStorageStage(); break;
            case "battery": BuildBatteryStage(); break;
            case "audio": BuildAudioStage(); break;
            case "power": BuildPowerStage(); break;
            case "pixels": BuildPixelStage(); break;
            case "video": BuildVideoStage(); break;
            case "network": BuildNetworkStage(); break;
            case "gpu": BuildLoadStage(true); break;
            case "psu": BuildLoadStage(false); break;
        }
    }

    /// <summary>
    /// Appends the shared access groups after the kind-specific groups; any kind not listed falls
    /// back to the notebook groups.
    /// </summary>
    private static (string Group, string[] Items)[] VisualGroupsFor(EquipmentKind kind)
    {
        var specific = kind switch
        {
            EquipmentKind.Desktop => DesktopVisualGroups,
            EquipmentKind.AllInOne => AllInOneVisualGroups,
            EquipmentKind.Gamer => GamerVisualGroups,
            _ => NotebookVisualGroups
        };
        return specific.Concat(AccessVisualGroups).ToArray();
    }

    /// <summary>
    /// Builds one checkbox per defect, grouped by component inside collapsible sections. The
    /// 20-point summary TextBlock and the button tagged VisualCleanButton are found again by
    /// VisualDefect_Changed, so changing that font size or tag breaks the lookup.
    /// </summary>
    private void BuildVisualInspectionStage()
    {
        StageHost.Children.Add(Label($"INSPEÇÃO FÍSICA · {_profile?.Name?.ToUpperInvariant()}"));
        var summary = new TextBlock { FontSize = 20, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 12) };
        StageHost.Children.Add(summary);
        StageHost.Children.Add(Note("Marque somente as avarias encontradas. Qualquer item marcado reprova a inspeção e será incluído no relatório técnico."));
        foreach (var (group, items) in VisualGroupsFor(_profile?.Kind ?? EquipmentKind.Notebook))
        {
            var panel = new Border { Background = FindBrush("BgPanel"), BorderBrush = FindBrush("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(16), Margin = new Thickness(0, 5, 0, 5), MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Stretch };
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = group.ToUpperInvariant(), Foreground = FindBrush("TextDim"), FontWeight = FontWeights.Bold, FontSize = 11, Margin = new Thickness(0, 0, 0, 10) });
            foreach (var byComponent in items.GroupBy(VisualComponentKey))
            {
                var grid = new UniformGrid { Columns = 2, Margin = new Thickness(8, 5, 8, 8) };
                foreach (var item in byComponent)
                {
                    // Tag holds the defect string itself; VisualDefect_Changed reads it and adds
                    // or removes that exact text in _visualDefects.
                    var checkBox = new CheckBox { Content = VariationLabel(item, byComponent.Key), IsChecked = _visualDefects.Contains(item), Foreground = FindBrush("TextMuted"), Margin = new Thickness(3, 6, 12, 6), Tag = item };
                    checkBox.Checked += VisualDefect_Changed;
                    checkBox.Unchecked += VisualDefect_Changed;
                    grid.Children.Add(checkBox);
                }
                // A section opens on its own only when one of its items is already marked, for
                // example after a restore.
                var expander = new Expander { Header = ComponentName(byComponent.Key), Content = grid, IsExpanded = byComponent.Any(_visualDefects.Contains), Foreground = FindBrush("TextMuted"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 2) };
                stack.Children.Add(expander);
            }
            panel.Child = stack;
            StageHost.Children.Add(panel);
        }
        var notesLabel = new TextBlock { Text = "Observações adicionais", Foreground = FindBrush("TextDim"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 5), MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Stretch };
        var notes = new TextBox { Text = _visualNotes, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 72, MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Notes are trimmed and copied into Detail through the summary update. The handler does
        // not call SaveSession itself.
        notes.TextChanged += (_, _) =>
        {
            _visualNotes = notes.Text.Trim();
            UpdateVisualInspectionResult(summary, false);
        };
        StageHost.Children.Add(notesLabel);
        StageHost.Children.Add(notes);
        var clean = ActionButton("✓  Concluir inspeção sem avarias", (_, _) =>
        {
            // Rechecked even though the button is disabled while defects exist, so a clean pass is
            // never recorded with defects marked.
            if (_visualDefects.Count > 0) return;
            _current!.Status = TestStatus.Passed;
            _current.Detail = string.IsNullOrWhiteSpace(_visualNotes) ? "Inspeção visual concluída sem avarias" : $"Inspeção visual sem avarias · Observações: {_visualNotes}";
            UpdateVisualInspectionResult(summary, true);
            UpdateStatusBadge();
            UpdateProgress();
            SaveSession();
        }, true);
        clean.IsEnabled = _visualDefects.Count == 0;
        clean.Tag = "VisualCleanButton";
        StageHost.Children.Add(clean);
        UpdateVisualInspectionResult(summary, _current?.Status == TestStatus.Passed);
    }

    /// <summary>
    /// Handles both Checked and Unchecked. Any defect fails the test. Clearing the last one returns
    /// it to Running, not Passed, so a clean result needs the confirm button again.
    /// </summary>
    private void VisualDefect_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores events once another test is current, since checkboxes from an old stage may
        // still raise them.
        if (_current?.Id != "visual" || sender is not CheckBox { Tag: string item }) return;
        if (IsChecked(sender)) _visualDefects.Add(item);
        else _visualDefects.Remove(item);
        var summary = StageHost.Children.OfType<TextBlock>().FirstOrDefault(x => x.FontSize == 20);
        _current.Status = _visualDefects.Count > 0 ? TestStatus.Failed : TestStatus.Running;
        if (summary is not null) UpdateVisualInspectionResult(summary, false);
        foreach (var clean in StageHost.Children.OfType<Button>().Where(x => Equals(x.Tag, "VisualCleanButton"))) clean.IsEnabled = _visualDefects.Count == 0;
        UpdateStatusBadge();
        UpdateProgress();
        SaveSession();

        static bool IsChecked(object sender) => (sender as CheckBox)?.IsChecked == true;
    }

    /// <summary>
    /// Writes the summary text and _current.Detail for one of three states: defects found,
    /// confirmed clean, or awaiting confirmation. The Detail prefixes and separators here are the
    /// exact format RestoreVisualInspection parses.
    /// </summary>
    private void UpdateVisualInspectionResult(TextBlock summary, bool confirmedClean)
    {
        if (_current?.Id != "visual") return;
        if (_visualDefects.Count > 0)
        {
            summary.Text = $"{_visualDefects.Count} avaria(s) encontrada(s)";
            summary.Foreground = FindBrush("Fail");
            // Defects are sorted and joined with " | ", so "B" and "A" become "Avarias visuais
            // (2): A | B".
            _current.Detail = $"Avarias visuais ({_visualDefects.Count}): {string.Join(" | ", _visualDefects.Order())}" + (string.IsNullOrWhiteSpace(_visualNotes) ? "" : $" · Observações: {_visualNotes}");
            return;
        }
        if (confirmedClean || _current.Status == TestStatus.Passed)
        {
            summary.Text = "Inspeção concluída sem avarias";
            summary.Foreground = FindBrush("Ok");
            _current.Detail = string.IsNullOrWhiteSpace(_visualNotes) ? "Inspeção visual concluída sem avarias" : $"Inspeção visual sem avarias · Observações: {_visualNotes}";
            return;
        }
        summary.Text = "Nenhuma avaria marcada — confirme ao finalizar";
        summary.Foreground = FindBrush("Running");
        _current.Detail = string.IsNullOrWhiteSpace(_visualNotes) ? "Inspeção visual aguardando confirmação" : $"Inspeção visual aguardando confirmação · Observações: {_visualNotes}";
    }

    /// <summary>
    /// Rebuilds notes and defects from a saved Detail string. For "Avarias visuais (2): A | B ·
    /// Observações: x", the notes become "x" and the defects become A and B.
    /// </summary>
    private void RestoreVisualInspection(string detail)
    {
        var notesIndex = detail.IndexOf(" · Observações: ", StringComparison.Ordinal);
        // 16 is the length of " · Observações: ", so the slice starts right after the separator.
        if (notesIndex >= 0) _visualNotes = detail[(notesIndex + 16)..];
        // Only a failed-inspection Detail lists defects; a clean or pending Detail restores just
        // the notes.
        if (!detail.StartsWith("Avarias visuais (", StringComparison.OrdinalIgnoreCase)) return;
        // The first ": " is the one after the "(n)" count, so the defect list starts two
        // characters later and runs up to the notes separator or the end.
        var start = detail.IndexOf(": ", StringComparison.Ordinal);
        if (start < 0) return;
        var end = notesIndex >= 0 ? notesIndex : detail.Length;
        foreach (var item in detail[(start + 2)..end].Split(" | ", StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            _visualDefects.Add(item);
    }

    /// <summary>
    /// Shows each USB port recorded in _usbPorts as a card, with a counter of the ports that
    /// passed.
    /// </summary>
    private void BuildUsbStage()
    {
        StageHost.Children.Add(Label("PORTAS USB IDENTIFICADAS PELO CAMINHO FÍSICO"));
        // Only passed ports are counted. Failed or unconfirmed ports still get a card but do not
        // raise the number.
        var count = _usbPorts.Count(x => x.Passed);
        StageHost.Children.Add(BigValue(count.ToString(), count == 1 ? "porta física validada" : "portas físicas validadas"));
        var grid = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 720 };
        foreach (var port in _usbPorts)
        {
            // Failed takes priority over passed when picking the card colour; a port that is
            // neither uses the dim brush.
            var brush = port.Failed ? FindBrush("Fail") : port.Passed ? FindBrush("Ok") : FindBrush("TextDim");
            var content = new StackPanel();
            content.Children.Add(new TextBlock { Text = "USB", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = brush, HorizontalAlignment = HorizontalAlignment.Center });
            content.Children.Add(new TextBlock { Text = $"Porta {port.Number}", FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 5, 0, 0) });
            content.Children.Add(new TextBlock { Text = port.Failed ? "ERRO" : DescribeUsbLocation(port.LocationKey), FontSize = 9, Foreground = brush, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 100 });
            grid.Children.Add(new Border { Child = content, Width = 120, Height = 88, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), BorderBrush = brush, Background = FindBrush("BgCard"), Padding = new Thickness(10), Margin = new Thickness(5) });
        }
        StageHost.Children.Add(grid);
        StageHost.Children.Add(_usbPorts.Count == 0
            ? Note("Remova o pendrive de referência se ele já estiver conectado. Depois insira-o em cada porta física: o Windows informa o LocationPath e o programa reconhece automaticamente portas repetidas, sem quantidade pré-configurada e sem remapear.")
            : Note("Passe o pendrive pelas demais portas. Repetir uma porta já validada não aumenta a contagem. Quando todas as portas físicas forem testadas, use “Aprovar e avançar”."));
        // Clears the recorded ports and the device monitor's USB baseline together, so the next
        // insertion is treated as new. The test then returns to Running and the stage is redrawn.
        StageHost.Children.Add(ActionButton("Reiniciar mapa de portas", (_, _) =>
        {
            _usbPorts.Clear();
            _deviceMonitor.ResetUsbBaseline();
            _current!.Status = TestStatus.Running;
            _current.Detail = "Mapa USB reiniciado; aguardando uma nova inserção física";
            RenderCurrent();
        }, false));
    }
}
