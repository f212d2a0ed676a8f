/*
 * Edits the portal address and the two printer names of the AppSettings passed in, and pairs the
 * station with the portal to obtain an API token. The constructor fills the boxes from the
 * settings, and the printer lists load once the window is shown. An approved pairing writes the
 * address and token straight into the settings, while Save copies the boxes in and closes with a
 * true result. Pairing runs under one cancellation source, which is cancelled by a new pairing or
 * by closing the window.
 */
using System.Windows;
using System.Windows.Media;
using Lorvimex.EquipmentTest.Models;
using Lorvimex.EquipmentTest.Services;

namespace Lorvimex.EquipmentTest;

public partial class SettingsWindow : Window
{
    private readonly AppSettings _settings;
    private readonly PortalIntegrationService _portal = new();
    private CancellationTokenSource? _pairing;

    public SettingsWindow(AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        PortalBox.Text = settings.PortalBaseUrl;
        DefaultPrinterBox.Text = settings.DefaultPrinterName;
        DefectPrinterBox.Text = settings.DefectPrinterName;
        // A stored token counts as authorized, and that only decides the wording of the status
        // text and the button.
        var authorized = !string.IsNullOrWhiteSpace(settings.PortalApiToken);
        AuthorizationText.Text = authorized ? "Estação autorizada pelo painel." : "Estação ainda não autorizada.";
        PairButton.Content = authorized ? "Gerar nova autorização" : "Solicitar autorização";
        Loaded += async (_, _) => await LoadPrintersAsync();
        Closed += (_, _) => _pairing?.Cancel();
    }

    /// <summary>
    /// Printers are enumerated on a worker thread. The typed names are read before the lists are
    /// assigned and written back afterwards, so each box keeps its configured printer even if that
    /// printer is not in the list.
    /// </summary>
    private async Task LoadPrintersAsync()
    {
        StatusText.Text = "Procurando impressoras instaladas…";
        var printers = await Task.Run(PrinterService.GetInstalledPrinters);
        var defaultPrinter = DefaultPrinterBox.Text;
        var defectPrinter = DefectPrinterBox.Text;
        DefaultPrinterBox.ItemsSource = printers;
        DefectPrinterBox.ItemsSource = printers;
        DefaultPrinterBox.Text = defaultPrinter;
        DefectPrinterBox.Text = defectPrinter;
        StatusText.Text = printers.Count == 0 ? "Nenhuma impressora instalada no Windows." : $"{printers.Count} impressora(s) instalada(s) no Windows.";
    }

    // Como o PairButton_Click do agente: pede o código, mostra-o e consulta a cada 3 s até autorizar, recusar ou expirar.
    private async void Pair_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling the previous source stops an earlier polling loop, so only one pairing polls
        // at a time.
        _pairing?.Cancel();
        _pairing = new CancellationTokenSource();
        var cancellation = _pairing.Token;
        PairButton.IsEnabled = false;
        AuthorizationText.Foreground = (Brush)FindResource("Running");
        AuthorizationText.Text = "Solicitando autorização…";
        try
        {
            var portalUrl = SettingsService.NormalizePortalBaseUrl(PortalBox.Text);
            var request = await _portal.RequestStationAuthorizationAsync(portalUrl, Environment.MachineName, cancellation);
            RequestCodeText.Text = request.RequestCode;
            AuthorizationText.Text = "Aguardando aprovação em Configurações → Estações…";
            // Polls every 3 seconds until the expiry the portal gave. Approval with a token stores
            // the address and token and returns, and any status other than pending throws its
            // message. Reaching the expiry throws a timeout instead.
            while (DateTime.UtcNow < request.ExpiresAtUtc)
            {
                await Task.Delay(3000, cancellation);
                var status = await _portal.GetStationAuthorizationStatusAsync(portalUrl, request, cancellation);
                if (status.Authorized && !string.IsNullOrWhiteSpace(status.Token))
                {
                    _settings.PortalBaseUrl = portalUrl;
                    _settings.PortalApiToken = status.Token;
                    RequestCodeText.Text = "";
                    AuthorizationText.Foreground = (Brush)FindResource("Ok");
                    AuthorizationText.Text = "Estação autorizada pelo painel.";
                    PairButton.Content = "Gerar nova autorização";
                    return;
                }
                if (!string.Equals(status.Status, "pending", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(status.Message ?? "Autorização não aprovada.");
            }
            throw new TimeoutException("O código expirou. Gere uma nova solicitação.");
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception ex)
        {
            RequestCodeText.Text = "";
            AuthorizationText.Foreground = (Brush)FindResource("Fail");
            AuthorizationText.Text = "Falha: " + ex.Message;
        }
        finally { PairButton.IsEnabled = true; }
    }

    private async void TestDefectPrinter_Click(object sender, RoutedEventArgs e)
    {
        // The printer and the portal address come from the boxes as typed, so the test uses values
        // that may not be saved yet.
        var selected = DefectPrinterBox.Text.Trim();
        var portalUrl = SettingsService.NormalizePortalBaseUrl(PortalBox.Text);
        var technician = _settings.TechnicianName;
        TestDefectButton.IsEnabled = false;
        StatusText.Foreground = (Brush)FindResource("Running");
        StatusText.Text = "Enviando etiqueta de teste para a Impressora 2…";
        try
        {
            // printer is assigned on the STA thread and read after the await, so the status names
            // the printer that was actually resolved.
            var printer = "";
            // Thread STA própria: a etiqueta é WPF, e PrintDefectTestLabel espera o envio de forma síncrona
            // (no thread da interface a espera da calibração EPL travaria a janela).
            await RunOnStaThread(() =>
            {
                printer = PrinterService.ResolveDefectPrinterName(selected);
                PrinterService.PrintDefectTestLabel(printer, _settings, portalUrl, technician);
            });
            StatusText.Foreground = (Brush)FindResource("Ok");
            StatusText.Text = "Etiqueta de teste enviada para " + printer + ".";
        }
        catch (Exception ex)
        {
            StatusText.Foreground = (Brush)FindResource("Fail");
            StatusText.Text = "Falha no teste da Impressora 2: " + ex.Message;
        }
        finally { TestDefectButton.IsEnabled = true; }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var portalUrl = SettingsService.NormalizePortalBaseUrl(PortalBox.Text);
        // An empty result from NormalizePortalBaseUrl rejects the address, leaving the settings
        // unchanged and putting focus back on the box.
        if (portalUrl == "")
        {
            StatusText.Foreground = (Brush)FindResource("Fail");
            StatusText.Text = "Informe o endereço https do portal.";
            PortalBox.Focus();
            return;
        }
        _settings.PortalBaseUrl = portalUrl;
        _settings.DefaultPrinterName = DefaultPrinterBox.Text.Trim();
        _settings.DefectPrinterName = DefectPrinterBox.Text.Trim();
        // Setting DialogResult closes a window opened with ShowDialog, and the caller receives
        // true.
        DialogResult = true;
    }

    /// <summary>
    /// Runs the action on a new STA thread and completes the task when the action ends, passing any
    /// exception to the awaiting caller. As a background thread, it does not keep the process
    /// alive.
    /// </summary>
    private static Task RunOnStaThread(Action action)
    {
        var done = new TaskCompletionSource();
        var thread = new Thread(() =>
        {
            try { action(); done.SetResult(); }
            catch (Exception ex) { done.SetException(ex); }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }
}
