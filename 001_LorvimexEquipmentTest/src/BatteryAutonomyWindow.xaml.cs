/*
 * Runs a battery-autonomy test for one device serial: it polls the first battery Windows reports,
 * lets the user start only near full charge and unplugged, loads the CPU with worker tasks, and
 * produces a result in minutes. The test ends automatically at 10%, or on Stop with an
 * extrapolated figure, or with a manually typed value. Progress is saved to a per-serial JSON
 * checkpoint at each reading while the test runs. If the charge has not risen more than two points
 * since that checkpoint, a later session can resume from it.
 */
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace Lorvimex.EquipmentTest;

public partial class BatteryAutonomyWindow : Window
{
    private readonly string _serial;
    /// <summary>
    /// Per-serial checkpoint file under local application data, built in the constructor from the
    /// letters and digits of the serial.
    /// </summary>
    private readonly string _checkpointPath;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private CancellationTokenSource? _stressCancellation;
    private Stopwatch? _segment;
    /// <summary>
    /// Time from earlier segments or a loaded checkpoint; TotalElapsed adds the running _segment
    /// stopwatch to it.
    /// </summary>
    private TimeSpan _elapsedBefore = TimeSpan.Zero;
    private int? _startPercent;
    private int? _currentPercent;
    private bool _running;
    private BatteryCheckpoint? _checkpoint;

    /// <summary>
    /// Stays null until Finish or SaveManual_Click stores a result.
    /// </summary>
    public BatteryAutonomyResult? Result { get; private set; }

    public BatteryAutonomyWindow(string serial, int? existingMinutes = null, string? existingProfile = null)
    {
        InitializeComponent();
        _serial = serial;
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorvimex", "EquipmentTest");
        Directory.CreateDirectory(folder);
        // Keeps only letters and digits, at most 40, so the serial is usable in a file name; an
        // empty result falls back to "current".
        var safe = new string(serial.Where(char.IsLetterOrDigit).Take(40).ToArray());
        _checkpointPath = Path.Combine(folder, $"battery-test-{(safe.Length > 0 ? safe : "current")}.json");
        ProfileBox.SelectedIndex = existingProfile switch { "Uso misto" => 1, "Carga intensa" => 2, _ => 0 };
        ManualMinutesBox.Text = existingMinutes?.ToString() ?? "";
        // Runs after the profile is set from existingProfile, so a matching checkpoint's profile
        // overrides it.
        LoadCheckpoint();
        _timer.Tick += Timer_Tick;
        // Reads telemetry once before starting the timer so the start button and status are set
        // right away.
        Loaded += async (_, _) =>
        {
            await RefreshTelemetryAsync();
            _timer.Start();
        };
        Closing += Window_Closing;
    }

    private string SelectedProfile() => (ProfileBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "Planilhas";
    private TimeSpan TotalElapsed() => _elapsedBefore + (_segment?.Elapsed ?? TimeSpan.Zero);
    /// <summary>
    /// A null current charge makes the comparison false. With a checkpoint last at 60%, a reading
    /// of 62% can resume but 63% cannot, since the battery is taken as recharged.
    /// </summary>
    private bool CanResume() => _checkpoint is not null && _currentPercent <= _checkpoint.LastPercent + 2;

    private async void Timer_Tick(object? sender, EventArgs e)
    {
        ElapsedText.Text = TotalElapsed().ToString(@"hh\:mm\:ss");
        // With a one-second timer, this refreshes when the clock second is a multiple of ten, so
        // about every ten seconds.
        if (DateTime.Now.Second % 10 == 0) await RefreshTelemetryAsync();
    }

    private async Task RefreshTelemetryAsync()
    {
        // The WMI query runs on the thread pool; the code after the await updates the controls.
        var telemetry = await Task.Run(ReadBattery);
        if (telemetry is null)
        {
            ChargeText.Text = "—";
            PowerText.Text = "Não detectada";
            StartButton.IsEnabled = false;
            TestStatusText.Text = "O Windows não publicou uma bateria. Este teste é exclusivo para equipamento portátil com bateria reconhecida.";
            TestStatusText.Foreground = (System.Windows.Media.Brush)FindResource("Fail");
            return;
        }
        _currentPercent = telemetry.Percent;
        ChargeText.Text = $"{telemetry.Percent}%";
        DischargeProgress.Value = telemetry.Percent;
        PowerText.Text = telemetry.Discharging ? "Na bateria" : "Carregador ligado";
        PowerText.Foreground = (System.Windows.Media.Brush)FindResource(telemetry.Discharging ? "Ok" : "Running");
        if (_running)
        {
            // Each reading during a run rewrites the checkpoint, so closing or a crash loses at
            // most one interval.
            SaveCheckpoint();
            TestStatusText.Text = $"Teste em andamento · início {_startPercent}% · atual {telemetry.Percent}% · encerra automaticamente em 10%.";
            if (telemetry.Percent <= 10) Finish(estimate: false);
            return;
        }
        // Start needs discharging plus either at least 95% or a resumable checkpoint.
        var ready = (telemetry.Percent >= 95 || CanResume()) && telemetry.Discharging;
        StartButton.IsEnabled = ready;
        TestStatusText.Text = telemetry.Percent < 95 && !CanResume()
            ? $"Carregue totalmente antes de iniciar. Carga atual: {telemetry.Percent}%."
            : telemetry.Discharging ? "Pronto para iniciar." : "Carga suficiente. Desconecte o carregador para liberar o teste.";
        TestStatusText.Foreground = (System.Windows.Media.Brush)FindResource(ready ? "Ok" : "Running");
    }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        // Parses as (null or below 95) and not resumable; a null charge also fails CanResume, so
        // it always returns.
        if (_currentPercent is null or < 95 && !CanResume()) return;
        _running = true;
        StartButton.IsEnabled = false;
        StopButton.IsEnabled = true;
        ProfileBox.IsEnabled = false;
        // Resuming keeps the checkpoint's start charge and elapsed seconds; otherwise the run
        // starts fresh and the stale checkpoint is dropped.
        if (_checkpoint is not null && _currentPercent <= _checkpoint.LastPercent + 2)
        {
            _startPercent = _checkpoint.StartPercent;
            _elapsedBefore = TimeSpan.FromSeconds(_checkpoint.ElapsedSeconds);
        }
        else
        {
            _startPercent = _currentPercent;
            _elapsedBefore = TimeSpan.Zero;
            _checkpoint = null;
        }
        _segment = Stopwatch.StartNew();
        // Asks Windows to keep the system and display awake for the whole run; StopWork clears the
        // request.
        SetThreadExecutionState(ExecutionState.Continuous | ExecutionState.SystemRequired | ExecutionState.DisplayRequired);
        _stressCancellation = new CancellationTokenSource();
        StartStress(SelectedProfile(), _stressCancellation.Token);
        FooterText.Text = "Pode continuar usando a máquina, mas não conecte o carregador. Um ponto de retomada é salvo a cada leitura.";
    }

    private void Stop_Click(object sender, RoutedEventArgs e) => Finish(estimate: true);

    private void Finish(bool estimate)
    {
        if (!_running) return;
        var elapsed = TotalElapsed();
        // Clamped at zero so a charge rise never gives a negative drop.
        var consumed = Math.Max(0, (_startPercent ?? 0) - (_currentPercent ?? 0));
        // The extrapolation needs at least a 3-point drop; under that, the run keeps going and
        // Result is not set.
        if (estimate && consumed < 3)
        {
            TestStatusText.Text = "A queda foi menor que 3%. Continue o teste ou informe o resultado manualmente.";
            TestStatusText.Foreground = (System.Windows.Media.Brush)FindResource("Running");
            return;
        }
        StopWork();
        // An estimate scales the elapsed minutes to a 90-point drop. For example, 30 min and 15
        // points give 30 × 90 / 15 = 180. A full run to 10% uses the elapsed minutes directly, at
        // least 1.
        var measured = estimate
            ? (int)Math.Round(Math.Max(1, elapsed.TotalMinutes) * 90.0 / consumed)
            : Math.Max(1, (int)Math.Round(elapsed.TotalMinutes));
        Result = new BatteryAutonomyResult(Math.Clamp(measured, 1, 1440), SelectedProfile(), estimate, DateTime.Now);
        ManualMinutesBox.Text = Result.Minutes.ToString();
        DeleteCheckpoint();
        TestStatusText.Text = $"Resultado salvo: {FormatMinutes(Result.Minutes)} · {Result.Profile}{(estimate ? " · estimado pela descarga parcial" : " · medição completa")}.";
        TestStatusText.Foreground = (System.Windows.Media.Brush)FindResource("Ok");
        FooterText.Text = "Feche esta janela para aplicar o resultado à ficha e à etiqueta.";
    }

    private void SaveManual_Click(object sender, RoutedEventArgs e)
    {
        // Rejects non-numbers and values outside 1 to 1440, the same range Finish clamps to.
        if (!int.TryParse(ManualMinutesBox.Text, out var minutes) || minutes is < 1 or > 1440)
        {
            TestStatusText.Text = "Informe entre 1 e 1440 minutos.";
            TestStatusText.Foreground = (System.Windows.Media.Brush)FindResource("Fail");
            return;
        }
        StopWork();
        Result = new BatteryAutonomyResult(minutes, "Informado manualmente", false, DateTime.Now);
        DeleteCheckpoint();
        TestStatusText.Text = $"Resultado manual salvo: {FormatMinutes(minutes)}.";
        TestStatusText.Foreground = (System.Windows.Media.Brush)FindResource("Ok");
        FooterText.Text = "Feche esta janela para aplicar o resultado à ficha e à etiqueta.";
    }

    private void StopWork()
    {
        // Folds the running segment into _elapsedBefore before the stopwatch is dropped. This is
        // harmless when no run is active, because TotalElapsed then returns _elapsedBefore
        // unchanged.
        _elapsedBefore = TotalElapsed();
        _segment?.Stop();
        _segment = null;
        _running = false;
        // Cancelling the token ends every stress worker's loop and interrupts its pending delay.
        _stressCancellation?.Cancel();
        _stressCancellation?.Dispose();
        _stressCancellation = null;
        SetThreadExecutionState(ExecutionState.Continuous);
        StopButton.IsEnabled = false;
        ProfileBox.IsEnabled = true;
    }

    private void StartStress(string profile, CancellationToken token)
    {
        // Duty is the busy share of each 100 ms cycle. For example, "Uso misto" spins about 38 ms,
        // then waits about 62 ms.
        var duty = profile switch { "Carga intensa" => 0.68, "Uso misto" => 0.38, _ => 0.18 };
        // One worker per logical processor, so the chosen load applies across all cores.
        var workers = Math.Max(1, Environment.ProcessorCount);
        for (var worker = 0; worker < workers; worker++)
        {
            _ = Task.Run(async () =>
            {
                var seed = 1.001 + worker;
                while (!token.IsCancellationRequested)
                {
                    var cycle = Stopwatch.StartNew();
                    while (cycle.ElapsedMilliseconds < 100 * duty && !token.IsCancellationRequested)
                        for (var i = 0; i < 1200; i++) seed = Math.Sqrt(seed * seed + 1.000001);
                    // Cancellation during the delay is swallowed so the worker exits quietly
                    // through the loop check.
                    try { await Task.Delay(Math.Max(1, (int)(100 * (1 - duty))), token); } catch (OperationCanceledException) { }
                }
            }, token);
        }
    }

    private static BatteryTelemetry? ReadBattery()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\cimv2", "SELECT EstimatedChargeRemaining,BatteryStatus FROM Win32_Battery");
            using var items = searcher.Get();
            // Only the first battery instance is used; none found means no battery.
            var item = items.Cast<ManagementObject>().FirstOrDefault();
            if (item is null) return null;
            var percent = Math.Clamp(Convert.ToInt32(item["EstimatedChargeRemaining"]), 0, 100);
            var status = Convert.ToInt32(item["BatteryStatus"]);
            // Status codes 1, 4 and 5 count as discharging; any other value is treated as on the
            // charger.
            return new BatteryTelemetry(percent, status == 1 || status is 4 or 5);
        }
        catch { return null; }
    }

    private void SaveCheckpoint()
    {
        // Writes nothing unless a run is active and both charge readings exist.
        if (!_running || _startPercent is null || _currentPercent is null) return;
        try
        {
            File.WriteAllText(_checkpointPath, JsonSerializer.Serialize(new BatteryCheckpoint(
                _serial, SelectedProfile(), _startPercent.Value, _currentPercent.Value, (int)TotalElapsed().TotalSeconds)));
        }
        catch { }
    }

    private void LoadCheckpoint()
    {
        try
        {
            if (!File.Exists(_checkpointPath)) return;
            _checkpoint = JsonSerializer.Deserialize<BatteryCheckpoint>(File.ReadAllText(_checkpointPath));
            // A checkpoint for another serial (compared case-insensitively) or unreadable JSON is
            // discarded.
            if (_checkpoint is null || !string.Equals(_checkpoint.Serial, _serial, StringComparison.OrdinalIgnoreCase))
            {
                _checkpoint = null;
                return;
            }
            // Preloading elapsed time makes the timer display the earlier run; Start_Click resets
            // it if the run does not resume.
            _elapsedBefore = TimeSpan.FromSeconds(_checkpoint.ElapsedSeconds);
            ProfileBox.SelectedIndex = _checkpoint.Profile switch { "Uso misto" => 1, "Carga intensa" => 2, _ => 0 };
            FooterText.Text = $"Teste interrompido encontrado: {FormatMinutes((int)Math.Ceiling(_elapsedBefore.TotalMinutes))}, última carga {_checkpoint.LastPercent}%. Se a bateria não foi recarregada, o botão continuará desse ponto.";
        }
        catch { _checkpoint = null; }
    }

    private void DeleteCheckpoint() { try { if (File.Exists(_checkpointPath)) File.Delete(_checkpointPath); } catch { } }
    /// <summary>
    /// Saves before StopWork because SaveCheckpoint requires _running, which StopWork clears.
    /// </summary>
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e) { if (_running) SaveCheckpoint(); StopWork(); _timer.Stop(); }
    /// <summary>
    /// Example: 45 gives "45 min", and 135 gives "2h15".
    /// </summary>
    private static string FormatMinutes(int minutes) => minutes < 60 ? $"{minutes} min" : $"{minutes / 60}h{minutes % 60:00}";

    /// <summary>
    /// Used to set and clear the keep-awake request for the duration of a run.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern ExecutionState SetThreadExecutionState(ExecutionState state);

    [Flags]
    private enum ExecutionState : uint
    {
        Continuous = 0x80000000,
        SystemRequired = 0x00000001,
        DisplayRequired = 0x00000002,
    }

    private sealed record BatteryTelemetry(int Percent, bool Discharging);
    /// <summary>
    /// Field order and names define the JSON stored in the checkpoint file.
    /// </summary>
    private sealed record BatteryCheckpoint(string Serial, string Profile, int StartPercent, int LastPercent, int ElapsedSeconds);
}
