/*
 * Builds and refreshes the sensor, memory and storage test stages of the main window. The memory
 * and storage builders add their controls to the stage host and start their work as a discarded
 * task. Every async step checks again, after its await, that the current test still has the
 * expected id before it touches shared state, so results for a stage the user has already left are
 * dropped. Results go into the current test item's status and detail, and then the status badge,
 * progress and saved session are refreshed in that order. The sensor stage calls the auto-advance
 * helper only when no reading failed, while the memory stage always calls it. Sensors are
 * classified by searching the text of their hardware and name fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Lorvimex.EquipmentTest.Models;
using Lorvimex.EquipmentTest.Services;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using NAudio.Wave;

namespace Lorvimex.EquipmentTest;

public partial class MainWindow
{
    /// <summary>
    /// Reads all sensors and keeps either the fan readings or the temperature readings, depending
    /// on fan, then renders them into value and list. The visual is animated only for fans.
    /// Readings are sorted by category string and then by highest value first, so the fastest or
    /// hottest sensor leads each category.
    /// </summary>
    private async Task RefreshSensorStageAsync(bool fan, TextBlock visual, TextBlock value, StackPanel list)
    {
        var expectedId = fan ? "fan" : "temperature";
        var rawReadings = await _sensorService.ReadAsync();
        // The sensor read is awaited, so the user may have moved to another stage by now. In that
        // case the readings are discarded without touching the UI or the cached fields.
        if (_current?.Id != expectedId) return;
        // Temperature stages drop the critical, warning and limit entries because those are
        // thresholds, not measurements, and they would otherwise be judged against the failure
        // limits below.
        var readings = rawReadings
            .Where(x => x.Type == (fan ? SensorType.Fan : SensorType.Temperature))
            .Where(x => fan || !IsTemperatureLimitSensor(x))
            .OrderBy(SensorCategory)
            .ThenByDescending(x => x.Value)
            .ToList();
        // When the sensor read gave no CPU or board fan, the hardware snapshot's RPM is added as a
        // board reading. As a result, a list that held only GPU fans gains a board entry whenever
        // the snapshot has a value.
        if (fan && !readings.Any(IsCpuOrBoardSensor) && _hardware.FanRpm is int rpm)
            readings.Add(new SensorReading("WMI / Placa-mãe", "Cooler principal", SensorType.Fan, rpm));
        // Likewise, the snapshot's CPU temperature fills the gap when no CPU sensor was read. Its
        // name contains CPU, so IsCpuSensor picks it up as the stage reading.
        if (!fan && !readings.Any(IsCpuSensor) && _hardware.CpuTemperatureC is double celsius)
            readings.Add(new SensorReading("ACPI / Firmware", "Zona térmica CPU", SensorType.Temperature, (float)celsius));
        // The filtered list, including any fallback entry added above, is kept in the matching
        // field as the last result for this stage type.
        if (fan) _lastFanReadings = readings; else _lastTemperatureReadings = readings;
        list.Children.Clear();
        // An empty list leaves the test status unchanged and only sets the detail. It offers an
        // elevated restart when the app is not already running as administrator, and it returns
        // without saving the session or auto-advancing.
        if (readings.Count == 0)
        {
            value.Text = "Sensor não exposto";
            value.Foreground = FindBrush("Running");
            list.Children.Add(Note("Nenhum sensor compatível foi publicado pelo firmware/driver. Isso não prova defeito no cooler. Tente executar como administrador ou use a telemetria do fabricante."));
            if (!IsAdministrator()) list.Children.Add(ActionButton("Reabrir como administrador para reler sensores", (_, _) => RestartElevated()));
            _current.Detail = "Sensor não disponibilizado ao Windows";
            UpdateStatusBadge();
            return;
        }
        // Fans take the first CPU-or-board reading and temperatures the first CPU reading. Because
        // of the sort, this is the highest value in the first matching category; "CPU" sorts
        // before the board/CPU fallback category.
        var readingForStage = fan ? readings.FirstOrDefault(IsCpuOrBoardSensor) : readings.FirstOrDefault(IsCpuSensor);
        var gpuReading = readings.FirstOrDefault(IsGpuSensor);
        // This cannot be null because the empty case returned above. The detail names the highest
        // value, e.g. readings of 72 and 101 °C report the 101 °C sensor.
        var critical = readings.MaxBy(x => x.Value)!;
        value.Text = fan ? $"CPU {(readingForStage is null ? "—" : readingForStage.Value.ToString("0") + " RPM")}  ·  GPU {(gpuReading is null ? "—" : gpuReading.Value.ToString("0") + " RPM")}" : $"CPU {(readingForStage is null ? "—" : readingForStage.Value.ToString("0.0") + " °C")}  ·  GPU {(gpuReading is null ? "—" : gpuReading.Value.ToString("0.0") + " °C")}";
        // A single failing reading fails the whole stage, even when it is not the CPU reading.
        var failed = readings.Any(x => SensorFailed(x, fan));
        // A missing CPU reading does not fail the stage on its own. It only changes the detail
        // text and adds a note below.
        var cpuMissing = readingForStage is null;
        _current.Status = failed ? TestStatus.Failed : TestStatus.Passed;
        _current.Detail = failed ? $"Leitura crítica: {critical.Hardware} {critical.Name} = {critical.Value:0.0}{(fan ? " RPM" : " °C")}" : cpuMissing ? $"{readings.Count} sensor(es) identificado(s) e normal(is); CPU/placa-mãe não exposta" : $"{readings.Count} leitura(s); CPU e demais sensores dentro do limite";
        value.Foreground = FindBrush(failed ? "Fail" : "Ok");
        // The fan icon spins faster at higher RPM. Seconds per turn are 4200 divided by the
        // highest reading (floored at 300), clamped to 0.35–2.5 s. E.g. 2100 RPM gives 2 s, 12000
        // RPM gives 0.35 s, and anything up to 1680 RPM gives 2.5 s.
        if (fan && visual.RenderTransform is RotateTransform rotate)
        {
            var maxRpm = Math.Max(300f, readings.Max(x => x.Value));
            rotate.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(Math.Clamp(4200f / maxRpm, 0.35, 2.5)))
            {
                RepeatBehavior = RepeatBehavior.Forever
            });
        }
        // Only the first 16 sorted readings become cards. The status and detail above still use
        // every reading.
        foreach (var reading in readings.Take(16))
            list.Children.Add(StatusCard($"{SensorCategory(reading)} · {reading.Hardware} · {reading.Name}", fan ? $"{reading.Value:0} RPM" : $"{reading.Value:0.0} °C", !SensorFailed(reading, fan)));
        if (cpuMissing)
        {
            list.Children.Add(Note(fan
                ? "RPM da CPU não exposto pelo firmware/driver. A rotação da GPU não aprova o cooler da CPU. Em equipamentos Dell, o aplicativo também consulta automaticamente o provedor Dell Command | Monitor quando instalado."
                : "Temperatura da CPU não exposta. As temperaturas de GPU, placa-mãe e discos continuam visíveis, mas não aprovam a CPU."));
            // The vendor driver button appears only when the manufacturer string contains that
            // vendor's name, compared case-insensitively.
            if (_hardware.Manufacturer.Contains("Dell", StringComparison.OrdinalIgnoreCase))
                list.Children.Add(ActionButton("Abrir driver oficial Dell Command | Monitor", (_, _) => Process.Start(new ProcessStartInfo("https://www.dell.com/support/kbdoc/000177080/dell-command-monitor") { UseShellExecute = true })));
        }
        UpdateStatusBadge();
        UpdateProgress();
        SaveSession();
        // readings is never empty here, so the stage advances only on a pass, and the helper is
        // given this stage's id.
        if (!failed && readings.Count > 0) AutoAdvanceCurrentIfPassed(expectedId);
    }
    /// <summary>
    /// A reading counts as GPU when its hardware plus name text mentions GPU or either of the two
    /// graphics vendor names, matched case-insensitively.
    /// </summary>
    private static bool IsGpuSensor(SensorReading reading) => (reading.Hardware + " " + reading.Name).Contains("GPU", StringComparison.OrdinalIgnoreCase)
        || (reading.Hardware + " " + reading.Name).Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
        || (reading.Hardware + " " + reading.Name).Contains("RADEON", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Matches only on the sensor name, not the hardware, so limit entries are recognised whichever
    /// device publishes them.
    /// </summary>
    private static bool IsTemperatureLimitSensor(SensorReading reading) =>
        reading.Name.Contains("Critical Temperature", StringComparison.OrdinalIgnoreCase)
        || reading.Name.Contains("Warning Temperature", StringComparison.OrdinalIgnoreCase)
        || reading.Name.Contains("Temperature Limit", StringComparison.OrdinalIgnoreCase);
    private static bool IsCpuSensor(SensorReading reading) => (reading.Hardware + " " + reading.Name).Contains("CPU", StringComparison.OrdinalIgnoreCase)
        || (reading.Hardware + " " + reading.Name).Contains("Processor", StringComparison.OrdinalIgnoreCase)
        || (reading.Hardware + " " + reading.Name).Contains("Package", StringComparison.OrdinalIgnoreCase)
        || (reading.Hardware + " " + reading.Name).Contains("Core Max", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A GPU label is excluded before anything else, and storage sensors also fall out because
    /// their category is neither CPU nor the board fallback.
    /// </summary>
    private static bool IsCpuOrBoardSensor(SensorReading reading) => !IsGpuSensor(reading) && (IsCpuSensor(reading) || SensorCategory(reading) == "Placa-mãe / CPU");
    /// <summary>
    /// The order of the checks decides the category. GPU is tested before CPU, so a label that
    /// mentions both counts as GPU. Storage is matched by drive keywords or by a hardware name
    /// starting with ST, and everything else falls into the combined board/CPU category. The
    /// returned strings also serve as sort keys and choose the failure threshold.
    /// </summary>
    private static string SensorCategory(SensorReading reading)
    {
        var text = reading.Hardware + " " + reading.Name;
        if (IsGpuSensor(reading)) return "GPU";
        if (IsCpuSensor(reading)) return "CPU";
        if (text.Contains("SSD", StringComparison.OrdinalIgnoreCase) || text.Contains("NVMe", StringComparison.OrdinalIgnoreCase)
            || text.Contains("HDD", StringComparison.OrdinalIgnoreCase) || text.Contains("Drive", StringComparison.OrdinalIgnoreCase)
            || text.Contains("KINGSTON", StringComparison.OrdinalIgnoreCase) || reading.Hardware.StartsWith("ST", StringComparison.OrdinalIgnoreCase))
            return "Armazenamento";
        return "Placa-mãe / CPU";
    }
    /// <summary>
    /// Fans fail only at zero or below. Temperatures fail at zero or below, or at 80 °C for storage
    /// and 95 °C for everything else. E.g. a drive at 82 °C fails while a CPU at 82 °C passes.
    /// </summary>
    private static bool SensorFailed(SensorReading reading, bool fan)
    {
        if (fan) return reading.Value <= 0;
        var threshold = SensorCategory(reading) == "Armazenamento" ? 80f : 95f;
        return reading.Value <= 0 || reading.Value >= threshold;
    }
    /// <summary>
    /// Adds a title label, then hands the values and the empty text to AddInfoCards.
    /// </summary>
    void BuildListStage(string title, IEnumerable<string> values, string empty)
    {
        StageHost.Children.Add(Label(title));
        AddInfoCards(values, empty);
    }
    /// <summary>
    /// Shows the installed memory and slot detection cards, then starts the write/read check
    /// without awaiting it. The progress bar stays indeterminate until RunMemoryStageAsync updates
    /// it.
    /// </summary>
    void BuildMemoryStage()
    {
        StageHost.Children.Add(Label("VERIFICAÇÃO RÁPIDA DA MEMÓRIA RAM"));
        StageHost.Children.Add(StatusCard("Memória instalada", _hardware.Memory, _hardware.Memory != "Não informado"));
        // The slot card passes whenever an upgradeable slot count was detected, whatever its
        // value.
        StageHost.Children.Add(StatusCard("Bancos físicos para upgrade", _hardware.MemorySlotDetection, _hardware.UpgradeableMemorySlots.HasValue));
        var progress = new ProgressBar { IsIndeterminate = true, Height = 12, Width = 520, Foreground = FindBrush("Purple"), Background = FindBrush("BgCard"), Margin = new Thickness(0, 14, 0, 12) };
        var status = new TextBlock { Text = "Gravando e relendo padrões em 64 MB de memória protegida…", Foreground = FindBrush("Running"), HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        StageHost.Children.Add(progress);
        StageHost.Children.Add(status);
        StageHost.Children.Add(Note("Este teste detecta erros imediatos de leitura/escrita durante a triagem. Para investigação profunda ou falhas intermitentes, execute também o Diagnóstico de Memória do Windows/MemTest em ciclo prolongado."));
        _ = RunMemoryStageAsync(progress, status);
    }
    /// <summary>
    /// Runs the pattern check on a thread-pool thread so the UI stays responsive. The current test
    /// is updated only if the memory stage is still the one shown.
    /// </summary>
    async Task RunMemoryStageAsync(ProgressBar progress, TextBlock status)
    {
        try
        {
            var mismatch = await Task.Run(() =>
            {
                // 16 Mi ints of 4 bytes each give the 64 MB promised in the status text.
                var buffer = new int[16 * 1024 * 1024];
                // The first pass writes a value derived from each index and reads it back. The
                // readback recomputes the same expression, so any difference returns the first
                // mismatching index.
                for (var i = 0; i < buffer.Length; i++) buffer[i] = i * 397 ^ 0x5A5A5A5A;
                for (var i = 0; i < buffer.Length; i++)
                    if (buffer[i] != (i * 397 ^ 0x5A5A5A5A)) return i;
                // The second pass fills every element with one constant and checks each element.
                // -1 means both passes matched.
                Array.Fill(buffer, unchecked((int)0xA5A5A5A5));
                for (var i = 0; i < buffer.Length; i++) if (buffer[i] != unchecked((int)0xA5A5A5A5)) return i;
                return -1;
            });
            // Checked again after the await so a late result cannot overwrite another stage's
            // item. The catch path repeats the same check.
            if (_current?.Id != "memory") return;
            progress.IsIndeterminate = false;
            progress.Value = 100;
            _current.Status = mismatch < 0 ? TestStatus.Passed : TestStatus.Failed;
            _current.Detail = mismatch < 0 ? "64 MB verificados com dois padrões de leitura/escrita sem divergência" : $"Divergência de memória detectada no índice {mismatch}";
            status.Text = _current.Detail;
            status.Foreground = FindBrush(mismatch < 0 ? "Ok" : "Fail");
        }
        catch (Exception ex)
        {
            if (_current?.Id != "memory") return;
            progress.IsIndeterminate = false;
            // Any exception, including failing to allocate the buffer, marks the stage failed and
            // shows the exception message.
            _current.Status = TestStatus.Failed;
            _current.Detail = "Não foi possível concluir a verificação de memória: " + ex.Message;
            status.Text = _current.Detail;
            status.Foreground = FindBrush("Fail");
        }
        // Reached after both a finished check and a caught failure. The auto-advance helper is
        // called either way with the memory id.
        UpdateStatusBadge();
        UpdateProgress();
        SaveSession();
        AutoAdvanceCurrentIfPassed("memory");
    }
    /// <summary>
    /// Shows a placeholder note and starts the drive scan without awaiting it.
    /// RefreshStorageStageAsync clears the note when the scan returns.
    /// </summary>
    void BuildStorageStage()
    {
        StageHost.Children.Add(Label("SMART, VIDA ÚTIL E DESEMPENHO"));
        var content = new StackPanel { MaxWidth = 920, HorizontalAlignment = HorizontalAlignment.Stretch };
        content.Children.Add(Note("Lendo unidades físicas e dados SMART…"));
        StageHost.Children.Add(content);
        _ = RefreshStorageStageAsync(content);
    }
    private async Task RefreshStorageStageAsync(StackPanel content)
    {
        var scan = await _storageService.ScanAsync();
        // Dropped if the user left the storage stage while the scan ran.
        if (_current?.Id != "storage") return;
        content.Children.Clear();
        foreach (var drive in scan.Drives)
        {
            // The size is converted from bytes to units of 1024³ with no decimals, e.g.
            // 512110190592 bytes shows as 477 GB. Temperature, power-on hours and NVMe wear are
            // appended only when the drive reported them.
            var details = new List<string> { $"{drive.SizeBytes / 1024.0 / 1024 / 1024:0} GB", drive.Interface, drive.SmartRead ? "SMART lido" : "SMART limitado" };
            if (drive.TemperatureC is { } temp) details.Add($"{temp} °C");
            if (drive.PowerOnHours is { } hours) details.Add($"{hours:N0} h");
            if (drive.PercentageUsed is { } used) details.Add($"vida NVMe usada {used}%");
            content.Children.Add(StatusCard($"Disco {drive.Index} · {drive.Model}", string.Join(" · ", details) + "\n" + drive.Detail, drive.Healthy));
        }
        // When no drive was enumerated, the stage counts as failed rather than as an empty pass.
        if (scan.Drives.Count == 0) content.Children.Add(StatusCard("Unidades físicas", "Nenhuma unidade foi enumerada", false));
        var driveFailed = scan.Drives.Count == 0 || scan.Drives.Any(x => !x.Healthy);
        // There are three outcomes. No drive or any unhealthy drive fails the stage. Healthy
        // drives with the external SMART tool available pass. Healthy drives without the tool
        // leave the stage Running, so it does not pass on Windows data alone. This method never
        // calls the auto-advance helper.
        _current.Status = driveFailed ? TestStatus.Failed : scan.SmartCtlAvailable ? TestStatus.Passed : TestStatus.Running;
        _current.Detail = driveFailed ? "SMART/WMI detectou unidade ausente ou com alerta" : scan.SmartCtlAvailable ? $"{scan.Drives.Count} unidade(s), SMART sem alertas" : $"{scan.Drives.Count} unidade(s) OK no Windows; aguardando smartctl para leitura completa";
        content.Children.Add(Note(scan.SmartCtlAvailable ? scan.SmartCtlStatus : "Para atributos completos de SATA, SAS e NVMe, instale o smartmontools ou coloque smartctl.exe em Tools\\smartctl.exe ao lado do aplicativo. O painel já detecta e usa a ferramenta automaticamente."));
        if (!scan.SmartCtlAvailable) content.Children.Add(ActionButton("Abrir download oficial do smartmontools", (_, _) => Process.Start(new ProcessStartInfo("https://github.com/smartmontools/smartmontools/releases/latest") { UseShellExecute = true })));
        // Only fixed volumes that are ready are offered. Each key is the root path, and each value
        // is the display line the combo box shows through DisplayMemberPath.
        var volumes = DriveInfo.GetDrives()
            .Where(x => x.DriveType == DriveType.Fixed && x.IsReady)
            .Select(x =>
            {
                var root = x.RootDirectory.FullName;
                return new KeyValuePair<string, string>(root, $"{x.RootDirectory.FullName} — {(string.IsNullOrWhiteSpace(x.VolumeLabel) ? "Sem nome" : x.VolumeLabel)} — {x.AvailableFreeSpace / 1024.0 / 1024 / 1024:0} GB livres / {x.TotalSize / 1024.0 / 1024 / 1024:0} GB");
            })
            .ToList();
        // The sequential test panel is built only when at least one volume qualifies.
        // HookSpeedTest receives the scan and the picker, button, progress and result controls
        // before they are added to the panel.
        if (volumes.Count > 0)
        {
            var speedPanel = new Border { Background = FindBrush("BgPanel"), BorderBrush = FindBrush("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(16), Margin = new Thickness(0, 12, 0, 0) };
            var speedStack = new StackPanel();
            speedStack.Children.Add(new TextBlock { Text = "TESTE SEQUENCIAL SEGURO", FontWeight = FontWeights.SemiBold, FontSize = 14 });
            speedStack.Children.Add(new TextBlock { Text = "Cria um arquivo temporário de 256 MB, força a gravação no disco, lê e apaga o arquivo. Não toca em partições nem em arquivos existentes.", Foreground = FindBrush("TextMuted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 10) });
            speedStack.Children.Add(new TextBlock { Text = "Volume a testar", Foreground = FindBrush("TextDim"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 5) });
            var volumePicker = new ComboBox { ItemsSource = volumes, DisplayMemberPath = "Value", SelectedIndex = 0, MinWidth = 410, MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left };
            var speedProgress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 8, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
            var speedResult = new TextBlock { Foreground = FindBrush("TextMuted"), Margin = new Thickness(0, 9, 0, 0), TextWrapping = TextWrapping.Wrap };
            var speedButton = ActionButton("Medir leitura e escrita");
            HookSpeedTest(scan, volumePicker, speedButton, speedProgress, speedResult);
            speedStack.Children.Add(volumePicker);
            speedStack.Children.Add(speedButton);
            speedStack.Children.Add(speedProgress);
            speedStack.Children.Add(speedResult);
            speedPanel.Child = speedStack;
            content.Children.Add(speedPanel);
        }
        // These run after the stage status is set, so the badge, progress and saved session
        // reflect the scan result.
        UpdateStatusBadge();
        UpdateProgress();
        SaveSession();
    }
}
