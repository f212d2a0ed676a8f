/*
 * Sets up the main window. It creates the diagnostic, capture and portal services, hooks their
 * events in the constructor, and on load runs the startup sequence: sign-in, hardware capture,
 * serial lookup, lot loading, pending sync and session restore. When the API token is empty or no
 * network is available, portal calls are replaced by cached lots, local history or an
 * offline-generated code, and the same fallbacks run when a portal call throws. Sign-in results
 * are written back to the settings and saved. The equipment code box and the lot selector feed the
 * checks that must pass before a test profile starts.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Lorvimex.EquipmentTest.Models;
using Lorvimex.EquipmentTest.Services;

namespace Lorvimex.EquipmentTest;

public partial class MainWindow : Window
{
    /// <summary>
    /// The code used for validation has surrounding spaces removed and letters upper-cased, so "
    /// ab-12 " becomes "AB-12".
    /// </summary>
    private string AssetCode => EquipmentCodeInput.Text.Trim().ToUpperInvariant();
    /// <summary>
    /// Only a positive int counts as a lot. The placeholder entry with id 0, or a selection that is
    /// not an int, yields null.
    /// </summary>
    private int? SelectedLotId => LotSelector.SelectedValue is int id && id > 0 ? id : null;
    private readonly HardwareDiagnosticService _hardwareService = new();
    private readonly SettingsService _settingsService = new();
    private readonly HistoryService _historyService = new();
    private readonly DeviceMonitoringService _deviceMonitor = new();
    private readonly SensorService _sensorService = new();
    private readonly StorageDiagnosticService _storageService = new();
    private readonly CameraCaptureService _cameraService = new();
    private readonly MicrophoneCaptureService _microphoneService = new();
    private readonly PortalIntegrationService _portalService = new(null, null);
    private readonly KeyboardCaptureService _keyboardCapture = new();
    private readonly ObservableCollection<TestItem> _tests = [];
    /// <summary>
    /// Key lookups ignore case, so key names that differ only in case share one entry.
    /// </summary>
    private readonly HashSet<string> _pressedKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Button> _keyboardButtons = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _touchCells = [];
    private readonly HashSet<string> _visualDefects = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<UsbPortResult> _usbPorts = [];
    private DispatcherTimer? _sensorTimer;
    private Image? _cameraImage;
    private TextBlock? _keyboardCounter;
    private TextBlock? _cameraStatus;
    private ProgressBar? _microphoneBar;
    private TextBlock? _microphoneText;
    private bool _cameraSignal;
    private bool _microphoneSignal;
    private int _touchpadCoverage;
    private bool _touchpadLeft;
    private bool _touchpadRight;
    private AppSettings _settings;
    private PortalUser? _signedInUser;
    private IReadOnlyList<PortalLot> _portalLots = Array.Empty<PortalLot>();
    private PortalEquipmentMatch? _matchedEquipment;
    private readonly HashSet<Guid> _uploadRequested = [];
    private readonly HashSet<string> _autoAdvancedTests = new(StringComparer.OrdinalIgnoreCase);
    private EquipmentProfile? _profile;
    private TestItem? _current;
    private HashSet<string> _keyboardExpected = new(StringComparer.OrdinalIgnoreCase);
    private string _keyboardLayout;
    private bool _isClosingConfirmed;
    private bool _sessionRestored;
    private bool _componentOriginsConfirmed;
    private bool _completionPrintPromptShown;
    /// <summary>
    /// The session file is session.json under the per-user local application data folder.
    /// </summary>
    private string SessionPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorvimex", "EquipmentTest", "session.json");
    private PowerButtonGuard? _powerButtonGuard;
    private IReadOnlyList<NetworkAdapterState> _networkStates = Array.Empty<NetworkAdapterState>();
    /// <summary>
    /// Ticks once a second and calls UpdateDiagnosticTimer.
    /// </summary>
    private readonly DispatcherTimer _diagnosticTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private DateTime? _diagnosticStartedAt;
    private DateTime? _diagnosticCompletedAt;
    private int _networkProbeSequence;
    /// <summary>
    /// Retries pending portal synchronisation every 30 seconds. It is started only at the end of
    /// the signed-in startup sequence.
    /// </summary>
    private readonly DispatcherTimer _portalSyncTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// The last filtered sensor lists from the fan and temperature stages. They stay empty until
    /// those stages have read sensors.
    /// </summary>
    private IReadOnlyList<SensorReading> _lastFanReadings = Array.Empty<SensorReading>();
    private IReadOnlyList<SensorReading> _lastTemperatureReadings = Array.Empty<SensorReading>();
    private int? _batteryRuntimeMinutes;
    private bool _batteryRuntimeEstimated;
    private bool _batteryDecisionMade;
    private DateTime? _batteryTestedAt;
    private bool _offlineMode;
    private bool _portalSyncRunning;
    private string _batteryTestProfile = "Informado manualmente";
    private HardwareSnapshot _hardware = new();
    private string _visualNotes = "";
    /// <summary>
    /// A new session id is generated for each window instance.
    /// </summary>
    private Guid _sessionId = Guid.NewGuid();
    private string _processorOrigin = "Não confirmado";
    private string _memoryOrigin = "Não confirmado";
    private string _storageOrigin = "Não confirmado";

    /// <summary>
    /// Only loads settings and wires events. Portal, hardware and device-monitoring work waits for
    /// Loaded so the window can appear first.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        FitToWorkingArea();
        _settings = _settingsService.Load();
        _keyboardLayout = DetectWindowsKeyboardLayout();
        _keyboardCapture.KeyDown += KeyboardCapture_KeyDown;
        TestsList.ItemsSource = _tests;
        _deviceMonitor.UsbChanged += DeviceMonitor_UsbChanged;
        _deviceMonitor.NetworkChanged += DeviceMonitor_NetworkChanged;
        _cameraService.FrameReady += CameraService_FrameReady;
        _cameraService.Failed += CameraService_Failed;
        _microphoneService.LevelChanged += MicrophoneService_LevelChanged;
        _microphoneService.Failed += MicrophoneService_Failed;
        StateChanged += (_, _) => MaximizeButton.Content = WindowState == WindowState.Maximized ? "❐" : "□";
        _diagnosticTimer.Tick += (_, _) => UpdateDiagnosticTimer();
        // The tick handler is an async lambda, so the dispatcher is not blocked while a sync runs.
        // It passes false, as the startup call does, while the manual sync button passes true.
        _portalSyncTimer.Tick += async (_, _) => await SynchronizePendingAsync(false);
        Loaded += MainWindow_Loaded;
    }

    /// <summary>
    /// Caps the window to the desktop work area, keeping a 16 px margin unless the minimum size
    /// forbids it, and maximizes it on small screens. E.g. a 1366×728 work area limits the height
    /// to max(MinHeight, 712), and since 728 ≤ 760 the window is maximized.
    /// </summary>
    private void FitToWorkingArea()
    {
        var area = SystemParameters.WorkArea;
        MaxWidth = area.Width;
        MaxHeight = area.Height;
        Width = Math.Min(Width, Math.Max(MinWidth, area.Width - 16));
        Height = Math.Min(Height, Math.Max(MinHeight, area.Height - 16));
        if (area.Width <= 1320 || area.Height <= 760) WindowState = WindowState.Maximized;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Waits until the dispatcher is idle so the window is rendered before the modal login
        // dialog opens.
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        // Cancelling sign-in closes the window before any hardware or portal work starts.
        if (!SignInUser()) { Close(); return; }
        // Hardware is captured first because the serial lookup below needs the snapshot. Device
        // monitoring and session restore run only after the lots and pending sync have been
        // handled.
        await RefreshHardwareAsync();
        await CheckExistingEquipmentAsync();
        await RefreshPortalLotsAsync(false);
        await SynchronizePendingAsync(false);
        _portalSyncTimer.Start();
        NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;
        _networkStates = DeviceMonitoringService.GetNetworkAdapters();
        _deviceMonitor.Start();
        TryRestoreSession();
    }

    /// <summary>
    /// Without a signed-in user this re-prompts sign-in and closes the window if that is cancelled.
    /// Otherwise it opens the account dialog and acts on the action chosen there.
    /// </summary>
    private void SignedUser_Click(object sender, RoutedEventArgs e)
    {
        if (_signedInUser is null)
        {
            if (!SignInUser()) Close();
            return;
        }
        var account = new PortalAccountWindow(_signedInUser) { Owner = this };
        if (account.ShowDialog() != true) return;
        if (account.Action == AccountAction.Profile)
        {
            try { Process.Start(new ProcessStartInfo(_settings.PortalBaseUrl.TrimEnd('/') + "/?page=meu-perfil") { UseShellExecute = true }); }
            catch (Exception exception) { DarkMessageBox.Show(this, exception.Message, "Não foi possível abrir o perfil", MessageBoxButton.OK, MessageBoxImage.Error); }
            return;
        }
        // Logout and forget both drop the current user and require a new sign-in, closing the
        // window if it is cancelled. Only forget also clears the stored password fields and last
        // username and saves the settings.
        if (account.Action is AccountAction.Logout or AccountAction.Forget)
        {
            _signedInUser = null;
            SignedUserButton.Content = "Entrar usuário";
            SignedUserButton.Foreground = FindBrush("TextMuted");
            if (account.Action == AccountAction.Forget)
            {
                _settings.PortalPassword = "";
                _settings.ProtectedPortalPassword = "";
                _settings.LastPortalUsername = "";
                _settingsService.Save(_settings);
            }
            if (!SignInUser()) Close();
        }
    }

    /// <summary>
    /// Shows the login dialog. On success it stores the user's full name as technician and the
    /// entered username, then saves. An online login keeps the password only when remember is
    /// checked and clears it otherwise, while an offline login leaves the stored password
    /// unchanged. Returns false when the dialog is cancelled or returns no user.
    /// </summary>
    private bool SignInUser()
    {
        var login = new PortalLoginWindow(_portalService, _settings) { Owner = this };
        if (login.ShowDialog() != true || login.AuthenticatedUser is null) return false;
        _signedInUser = login.AuthenticatedUser;
        _settings.TechnicianName = _signedInUser.FullName;
        _settings.LastPortalUsername = login.EnteredUsername;
        if (!login.OfflineMode) _settings.PortalPassword = login.RememberPassword ? login.EnteredPassword : "";
        _settingsService.Save(_settings);
        SignedUserButton.Content = "Conta · " + _signedInUser.FullName + " · " + RoleLabel(_signedInUser.Role);
        SignedUserButton.Foreground = FindBrush("Ok");
        _offlineMode = login.OfflineMode;
        // Offline mode overrides the button text and colour set just above.
        if (_offlineMode)
        {
            SignedUserButton.Content = "Offline · " + _signedInUser.FullName;
            SignedUserButton.Foreground = FindBrush("Running");
        }
        return true;
    }

    /// <summary>
    /// Unknown or empty roles display as technician.
    /// </summary>
    private static string RoleLabel(string role) => role switch
    {
        "estoque" => "Estoque",
        "administrador" => "Administrador",
        _ => "Técnico"
    };

    /// <summary>
    /// Replaces the hardware snapshot. If capture throws, the previous snapshot stays (the default
    /// one at startup), and only the status text and dot report the error.
    /// </summary>
    private async Task RefreshHardwareAsync()
    {
        HardwareScanText.Text = "Identificando fabricante, modelo e número de série…";
        HardwareScanDot.Fill = FindBrush("Running");
        try
        {
            _hardware = await _hardwareService.CaptureAsync();
            var machine = (_hardware.Manufacturer + " " + _hardware.Model).Trim();
            // The kind name comes from the first profile whose kind matches the detected one,
            // falling back to a generic label.
            var kindName = Profiles.FirstOrDefault(x => x.Kind == _hardware.DetectedEquipmentKind)?.Name ?? "Outra máquina";
            HardwareScanText.Text = $"Detectado: {machine} · Série {_hardware.SerialNumber} · {kindName}";
            HeaderMachineText.Text = string.IsNullOrWhiteSpace(machine) ? Environment.MachineName : machine.ToUpperInvariant();
            HardwareScanDot.Fill = FindBrush("Ok");
            MachineNameText.Text = machine;
            SerialText.Text = "Série: " + _hardware.SerialNumber;
            OnlineLookupButton.Visibility = string.IsNullOrWhiteSpace(_hardware.OnlineLookupUrl) ? Visibility.Collapsed : Visibility.Visible;
        }
        catch (Exception exception)
        {
            HardwareScanText.Text = "Não foi possível ler todos os dados: " + exception.Message;
            HardwareScanDot.Fill = FindBrush("Fail");
        }
    }

    private async Task CheckExistingEquipmentAsync()
    {
        // A lookup needs a real serial, and the placeholder text counts as missing.
        if (string.IsNullOrWhiteSpace(_hardware.SerialNumber) || _hardware.SerialNumber == "Não informado") return;
        // Without a token or network, only this computer's local history is consulted.
        if (string.IsNullOrWhiteSpace(_settings.PortalApiToken) || !NetworkInterface.GetIsNetworkAvailable())
        {
            OfferLocalEquipmentMatch();
            return;
        }
        try
        {
            // A match lets the user reuse its code and battery data. Declining clears the code so
            // this serial is not registered twice.
            _matchedEquipment = await _portalService.LookupEquipmentBySerialAsync(_settings, _hardware.SerialNumber, default);
            if (_matchedEquipment is null)
            {
                EquipmentCodeStatusText.Text = "Número de série ainda não cadastrado. Gere um ID para iniciar a ficha.";
                return;
            }
            if (DarkMessageBox.Show(this, $"Este número de série já existe no sistema.\n\nID: {_matchedEquipment.EquipmentCode}\nEquipamento: {_matchedEquipment.Manufacturer} {_matchedEquipment.Model}\nSituação: {_matchedEquipment.Status}\nProdução: {_matchedEquipment.ProductionStatus}\n\nDeseja continuar o teste/produção deste mesmo equipamento?", "Equipamento identificado pela série", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                EquipmentCodeInput.Text = _matchedEquipment.EquipmentCode;
                EquipmentCodeStatusText.Text = "Identificado pela série · " + _matchedEquipment.ProductionStatus + " · a ficha existente será atualizada.";
                EquipmentCodeStatusText.Foreground = FindBrush("Ok");
                _batteryRuntimeMinutes = _matchedEquipment.BatteryRuntimeMinutes;
                _batteryTestProfile = string.IsNullOrWhiteSpace(_matchedEquipment.BatteryTestProfile) ? "Informado manualmente" : _matchedEquipment.BatteryTestProfile;
                return;
            }
            EquipmentCodeInput.Text = "";
            EquipmentCodeStatusText.Text = "Operação cancelada para evitar duplicar este número de série.";
            EquipmentCodeStatusText.Foreground = FindBrush("Running");
        }
        catch (Exception)
        {
            // Any portal error falls back to local history. The offline message appears only when
            // local history has no record either.
            if (!OfferLocalEquipmentMatch())
            {
                EquipmentCodeStatusText.Text = "Portal indisponível; a série não consta no histórico local. Você pode continuar offline.";
                EquipmentCodeStatusText.Foreground = FindBrush("Running");
            }
        }
    }

    /// <summary>
    /// Returns true whenever a local record exists, whatever the user answers, and false only when
    /// there is none. The caller uses this to decide whether to show its own message.
    /// </summary>
    private bool OfferLocalEquipmentMatch()
    {
        var record = _historyService.FindLatestBySerial(_hardware.SerialNumber);
        if (record is null) return false;
        if (DarkMessageBox.Show(this, $"Este número de série já foi testado neste computador.\n\nID: {record.EquipmentId}\nEquipamento: {record.Manufacturer} {record.Model}\nResultado: {record.OverallResult}\nÚltimo teste: {record.CompletedAt:dd/MM/yyyy HH:mm}\n\nDeseja continuar usando este mesmo ID?", "Equipamento encontrado no histórico offline", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            EquipmentCodeInput.Text = record.EquipmentId;
            EquipmentCodeStatusText.Text = "Identificado no histórico local · será sincronizado quando houver rede.";
            EquipmentCodeStatusText.Foreground = FindBrush("Ok");
            _batteryRuntimeMinutes = record.BatteryRuntimeMinutes;
            _batteryTestProfile = string.IsNullOrWhiteSpace(record.BatteryTestProfile) ? "Informado manualmente" : record.BatteryTestProfile;
        }
        else
        {
            EquipmentCodeInput.Text = "";
            EquipmentCodeStatusText.Text = "Use o mesmo ID para evitar duplicar este número de série.";
            EquipmentCodeStatusText.Foreground = FindBrush("Running");
        }
        return true;
    }

    private void OnlineLookup_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_hardware.OnlineLookupUrl)) return;
        try { Process.Start(new ProcessStartInfo(_hardware.OnlineLookupUrl) { UseShellExecute = true }); }
        catch (Exception exception) { DarkMessageBox.Show(this, exception.Message, "Não foi possível abrir a consulta", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void EquipmentCard_Click(object sender, RoutedEventArgs e)
    {
        // A profile starts only with a valid code: 4 to 16 characters, each a letter, digit or
        // hyphen. E.g. an offline code, "OFF-" plus 12 hex digits, is exactly 16 characters.
        if (sender is not Button { Tag: string tag } || !Enum.TryParse<EquipmentKind>(tag, out var kind)) return;
        if (AssetCode.Length < 4 || AssetCode.Length > 16 || AssetCode.Any(c => !char.IsLetterOrDigit(c) && c != '-'))
        {
            DarkMessageBox.Show(this, "Gere ou informe um ID de equipamento válido antes de iniciar.", "ID de equipamento obrigatório", MessageBoxButton.OK, MessageBoxImage.Warning);
            EquipmentCodeInput.Focus();
            return;
        }
        // _portalLots always holds the id 0 placeholder, so this looks for a real lot with a
        // positive id. When one exists but none is selected, the user must confirm standalone
        // mode.
        if (_portalLots.Any(x => x.Id > 0) && SelectedLotId is null
            && DarkMessageBox.Show(this, "Há lotes disponíveis, mas nenhum foi selecionado. Continuar como equipamento avulso?", "Lote de origem", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) return;
        StartProfile(Profiles.First(p => p.Kind == kind), null, null);
    }

    private async void RefreshLots_Click(object sender, RoutedEventArgs e) => await RefreshPortalLotsAsync(true);

    /// <summary>
    /// The sender button is disabled during the request and re-enabled in finally, so a second
    /// click cannot start another generation.
    /// </summary>
    private async void GenerateEquipmentCode_Click(object sender, RoutedEventArgs e)
    {
        var generateButton = sender as Button;
        if (generateButton is not null) generateButton.IsEnabled = false;
        EquipmentCodeStatusText.Text = "Consultando o portal para evitar duplicidade…";
        try
        {
            // A missing token or network is thrown as an HTTP error so that the single offline
            // fallback below handles it.
            if (string.IsNullOrWhiteSpace(_settings.PortalApiToken) || !NetworkInterface.GetIsNetworkAvailable())
                throw new HttpRequestException("Sem conexão com o portal");
            EquipmentCodeInput.Text = await _portalService.GenerateEquipmentCodeAsync(_settings, default);
            EquipmentCodeStatusText.Text = "ID único gerado e conferido no portal.";
            EquipmentCodeStatusText.Foreground = FindBrush("Ok");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any failure except cancellation produces a locally generated code, which the status
            // text says will be validated when syncing.
            EquipmentCodeInput.Text = GenerateOfflineEquipmentCode();
            EquipmentCodeStatusText.Text = "ID offline gerado neste computador · será validado ao sincronizar.";
            EquipmentCodeStatusText.Foreground = FindBrush("Running");
        }
        finally
        {
            if (generateButton is not null) generateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Six random bytes become 12 upper-case hex digits, so every offline code is 16 characters
    /// long.
    /// </summary>
    private static string GenerateOfflineEquipmentCode() => "OFF-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6));

    /// <summary>
    /// Loads the lots for the selector. Without a token or network, or when the request throws, it
    /// shows the cached lots and the pending sync count instead. The error dialog appears only when
    /// showErrors is true, which only the refresh button passes.
    /// </summary>
    private async Task RefreshPortalLotsAsync(bool showErrors = false)
    {
        if (string.IsNullOrWhiteSpace(_settings.PortalApiToken) || !NetworkInterface.GetIsNetworkAvailable())
        {
            var cached = _portalService.GetCachedLots();
            ApplyPortalLots(cached);
            PortalStatusText.Text = cached.Count > 0
                ? $"Modo offline · {cached.Count} lote(s) do último acesso · {_portalService.PendingCount()} sincronização(ões) pendente(s)"
                : $"Modo offline · sem lotes em cache · {_portalService.PendingCount()} sincronização(ões) pendente(s)";
            PortalStatusText.Foreground = FindBrush("Running");
            return;
        }
        PortalStatusText.Text = "Carregando lotes do portal…";
        try
        {
            var lots = await _portalService.GetLotsAsync(_settings, default);
            ApplyPortalLots(lots);
            PortalStatusText.Text = $"Portal conectado com segurança · {lots.Count} lote(s) disponível(is)";
            PortalStatusText.Foreground = FindBrush("Ok");
        }
        catch (Exception exception)
        {
            var cached = _portalService.GetCachedLots();
            ApplyPortalLots(cached);
            PortalStatusText.Text = $"Modo offline · {cached.Count} lote(s) em cache · {_portalService.PendingCount()} sincronização(ões) pendente(s)";
            PortalStatusText.Foreground = FindBrush("Running");
            if (showErrors) DarkMessageBox.Show(this, exception.Message, "Não foi possível carregar os lotes", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Prepends a placeholder with id 0 for standalone equipment, then chooses the selection. It
    /// takes the saved batch id if it is in the list, else the only received lot when exactly one
    /// arrived, else the placeholder. E.g. two lots and a saved id not among them select the
    /// placeholder.
    /// </summary>
    private void ApplyPortalLots(IReadOnlyList<PortalLot> received)
    {
        var lots = new List<PortalLot> { new(0, "Sem lote / equipamento avulso", "", "", "", "", "", "", "", 0, 0) };
        lots.AddRange(received);
        _portalLots = lots;
        var preferred = _settings.SelectedRecoveryBatchId;
        // ItemsSource is set before SelectedValue so the saved id can be matched against the new
        // items.
        LotSelector.ItemsSource = lots;
        if (preferred is { } preferredId && lots.Any(x => x.Id == preferredId))
        {
            LotSelector.SelectedValue = preferredId;
            return;
        }
        if (received.Count == 1)
        {
            LotSelector.SelectedValue = received[0].Id;
            return;
        }
        LotSelector.SelectedIndex = 0;
    }

    private async void SyncNow_Click(object sender, RoutedEventArgs e) => await SynchronizePendingAsync(true);
}
