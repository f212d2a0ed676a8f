/*
 * Configures a desktop print agent with two label printers, an asset printer and a box/defect
 * printer. A single AgentSettings instance is loaded once and edited in place by SaveValues. The
 * same object is then handed to the store, the worker, the portal client, the print-settings
 * dialog and the print engine. The save, pairing, print-settings and test actions all call
 * SaveValues first, so the controls and the settings agree before anything is persisted or
 * printed. Printer lists come from a background refresh, and network printers are added only after
 * a probe succeeds. Pairing polls the portal until it gets a token. Closing the window only hides
 * it.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Lorvimex.PrintAgent
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Read once in the constructor and written by save, pairing and the print-settings dialog;
        /// the window never reloads from it afterwards.
        /// </summary>
        private readonly SettingsStore _store;
        private readonly AgentWorker _worker;
        private readonly PortalClient _portal = new();
        /// <summary>
        /// The one live settings object; edits stay in memory until a handler calls _store.Save.
        /// </summary>
        private AgentSettings _settings;
        /// <summary>
        /// Cancellation source for the pairing poll currently running, if any; a new pairing
        /// request cancels the previous one before replacing it.
        /// </summary>
        private CancellationTokenSource? _pairing;

        /// <summary>
        /// The order matters: controls must exist before they are filled, and both profile combos
        /// must be populated before LoadFields, or Select finds no matching tag and falls back to
        /// the first item.
        /// </summary>
        public MainWindow(SettingsStore store, AgentWorker worker)
        {
            InitializeComponent();
            _store = store;
            _worker = worker;
            _settings = store.Load();
            // Both profile combos get identical entries; the Tag carries the profile key that is
            // stored, and the Content carries the display name passed to the network probe.
            foreach (var item in PrinterEngine.Profiles)
            {
                AssetProfileBox.Items.Add(new ComboBoxItem { Tag = item.Key, Content = item.Value });
                ProfileBox.Items.Add(new ComboBoxItem { Tag = item.Key, Content = item.Value });
            }
            LoadFields();
            UpdateFormatLabels();
            // Dispatcher.Invoke runs the update on the window's thread, so the handler works
            // whatever thread the worker raises StatusChanged from.
            _worker.StatusChanged += (text, online) => Dispatcher.Invoke(() =>
            {
                TopStatus.Text = online ? "Online" : "Atenção";
                TopStatus.Foreground = online ? (Brush)FindResource("Cyan") : Brushes.Orange;
                BottomStatus.Text = text;
            });
            // Cancelling Closing keeps this window object alive, so its fields, pairing state and
            // lists survive until it is shown again.
            Closing += (_, e) => { e.Cancel = true; ShowInTaskbar = false; Hide(); };
            // Fire-and-forget; the printer lists start empty until this refresh completes.
            _ = RefreshPrintersAsync();
        }

        /// <summary>
        /// Printer names are not set here; RefreshPrintersAsync selects them once the installed
        /// queues are known.
        /// </summary>
        private void LoadFields()
        {
            StationNameBox.Text = _settings.StationName;
            PortalBox.Text = _settings.PortalUrl;
            AssetNetworkIpBox.Text = _settings.AssetNetworkPrinterIp;
            NetworkIpBox.Text = _settings.NetworkPrinterIp;
            Select(AssetProfileBox, _settings.AssetPrinterProfileKey);
            Select(ProfileBox, _settings.PrinterProfileKey);
            Select(SensorBox, _settings.SensorMode);
            // Formatted and later parsed with CurrentCulture, so the value round-trips; under a
            // comma-decimal culture 2.5 shows as "2,5".
            GapBox.Text = _settings.GapOrMarkMm.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
            RotateCheck.IsChecked = _settings.Rotate180;
            EnabledCheck.IsChecked = _settings.AgentEnabled;
            StartupCheck.IsChecked = _settings.StartWithWindows;
            // A null, empty or whitespace token counts as unauthorized, and the pair button label
            // follows the same test.
            AuthorizationText.Text = string.IsNullOrWhiteSpace(_settings.Token) ? "Estação não autorizada" : "Estação autorizada pelo painel";
            PairButton.Content = string.IsNullOrWhiteSpace(_settings.Token) ? "Solicitar autorização" : "Gerar nova autorização";
        }

        /// <summary>
        /// Queue enumeration and detection run on the thread pool. After the await, execution
        /// resumes on the UI thread, so the controls can be cleared and refilled safely.
        /// </summary>
        private async Task RefreshPrintersAsync()
        {
            BottomStatus.Text = "Procurando impressoras e filas instaladas…";
            var snapshot = await Task.Run(() => (Printers: PrinterEngine.GetInstalledPrinters(), Detected: PrinterEngine.DetectConnectedSupportedPrinter()));
            // Saved names are captured before the lists are cleared, because clearing can change
            // the selection.
            var savedAssetPrinter = _settings.AssetPrinterName ?? "";
            var savedDefectPrinter = _settings.PrinterName ?? "";
            AssetPrinterBox.Items.Clear();
            PrinterBox.Items.Clear();
            foreach (var printer in snapshot.Printers)
            {
                AssetPrinterBox.Items.Add(printer);
                PrinterBox.Items.Add(printer);
            }
            if (savedAssetPrinter.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase) && !AssetPrinterBox.Items.Contains(savedAssetPrinter))
                AssetPrinterBox.Items.Add(savedAssetPrinter);
            if (savedDefectPrinter.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase) && !PrinterBox.Items.Contains(savedDefectPrinter))
                PrinterBox.Items.Add(savedDefectPrinter);
            // The saved choice wins. Otherwise the asset box prefers a queue with the model
            // substring but without "FULL" or "(Copiar", then one that merely lacks "FULL"; the
            // box printer prefers "FULL" without "(Copiar", then any "FULL" queue.
            SelectPrinter(AssetPrinterBox, savedAssetPrinter, snapshot.Printers.FirstOrDefault(name => name.Contains("L42", StringComparison.OrdinalIgnoreCase) && !name.Contains("FULL", StringComparison.OrdinalIgnoreCase) && !name.Contains("(Copiar", StringComparison.OrdinalIgnoreCase)) ?? snapshot.Printers.FirstOrDefault(name => name.Contains("L42", StringComparison.OrdinalIgnoreCase) && !name.Contains("FULL", StringComparison.OrdinalIgnoreCase)));
            SelectPrinter(PrinterBox, savedDefectPrinter, snapshot.Printers.FirstOrDefault(name => name.Contains("FULL", StringComparison.OrdinalIgnoreCase) && !name.Contains("(Copiar", StringComparison.OrdinalIgnoreCase)) ?? snapshot.Printers.FirstOrDefault(name => name.Contains("FULL", StringComparison.OrdinalIgnoreCase)));
            var detected = snapshot.Detected;
            if (detected is not null)
            {
                // A detected printer only sets the box/defect profile; the asset profile keeps its
                // saved value.
                Select(ProfileBox, detected.ProfileKey);
                BottomStatus.Text = $"{snapshot.Printers.Count} fila(s) encontrada(s). Patrimonial: {AssetPrinterBox.SelectedItem ?? "não selecionada"} · Caixa: {PrinterBox.SelectedItem ?? "não selecionada"}.";
            }
            else
            {
                BottomStatus.Text = PrinterBox.Items.Count > 0
                    ? $"{snapshot.Printers.Count} fila(s) encontrada(s). Patrimonial: {AssetPrinterBox.SelectedItem ?? "não selecionada"} · Caixa: {PrinterBox.SelectedItem ?? "não selecionada"}."
                    : "Nenhuma fila instalada. Conecte as impressoras ou informe o IP da impressora de caixa.";
            }
            UpdateHint();
        }

        /// <summary>
        /// Priority is saved name, then suggestion, then the first item. An empty list leaves no
        /// selection. Matching uses string equality, so it is case-sensitive.
        /// </summary>
        private static void SelectPrinter(ComboBox box, string selected, string? suggested)
        {
            if (!string.IsNullOrWhiteSpace(selected) && box.Items.Contains(selected))
                box.SelectedItem = selected;
            else if (!string.IsNullOrWhiteSpace(suggested) && box.Items.Contains(suggested))
                box.SelectedItem = suggested;
            else if (box.Items.Count > 0) box.SelectedIndex = 0;
        }

        /// <summary>
        /// Tags are compared case-insensitively. An unknown saved key silently selects the first
        /// entry, and that entry is what SaveValues will store next.
        /// </summary>
        private static void Select(ComboBox box, string tag)
        {
            foreach (ComboBoxItem item in box.Items)
                if (string.Equals(Convert.ToString(item.Tag), tag, StringComparison.OrdinalIgnoreCase))
                { box.SelectedItem = item; return; }
            if (box.Items.Count > 0) box.SelectedIndex = 0;
        }
        /// <summary>
        /// The fallback key applies only when nothing is selected, which after Select happens only
        /// if the combo is empty.
        /// </summary>
        private string ProfileKey() => (ProfileBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "elgin_l42";
        private string AssetProfileKey() => (AssetProfileBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "elgin_l42";
        private static string ProfileName(ComboBox box) => Convert.ToString((box.SelectedItem as ComboBoxItem)?.Content) ?? "";
        /// <summary>
        /// Called when either profile changes and at the end of each refresh. A profile for which
        /// SupportsRawEpl holds is described as direct IP; any other profile is described as driver
        /// or shared path.
        /// </summary>
        private void UpdateHint()
        {
            var assetMode = PrinterEngine.SupportsRawEpl(AssetProfileKey()) ? "patrimonial por IP direto" : "patrimonial pelo driver/caminho compartilhado";
            var defectMode = PrinterEngine.SupportsRawEpl(ProfileKey()) ? "caixa por IP direto" : "caixa pelo driver/caminho compartilhado";
            ModeHint.Text = $"Conexão: {assetMode} · {defectMode}. A rotação configurada vale igualmente para USB e rede.";
        }
        private void AssetProfileBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateHint();
        private void ProfileBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateHint();
        private async void RefreshPrinters_Click(object sender, RoutedEventArgs e) => await RefreshPrintersAsync();

        /// <summary>
        /// Profiles without an entry in DriverUrls make this button do nothing.
        /// </summary>
        private void OpenDriver_Click(object sender, RoutedEventArgs e)
        {
            if (DriverUrls.TryGetValue(ProfileKey(), out var url))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }

        private void OpenWindowsPrinters_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:printers") { UseShellExecute = true });
        }

        /// <summary>
        /// A probe that reaches the printer over direct TCP is still rejected when the asset
        /// profile lacks raw support. The exception routes the model name into the error text. On
        /// failure the previous selection and saved IP are left unchanged.
        /// </summary>
        private async void UseAssetNetworkIp_Click(object sender, RoutedEventArgs e)
        {
            var address = AssetNetworkIpBox.Text.Trim();
            AssetNetworkStatusText.Text = "Validando endereço e consultando o modelo…";
            AssetNetworkStatusText.Foreground = (Brush)FindResource("Muted");
            try
            {
                var profile = ProfileName(AssetProfileBox);
                var connection = await NetworkPrinterProbe.ProbeAsync(address, profile);
                if (connection.DirectTcp && !PrinterEngine.SupportsRawEpl(AssetProfileKey()))
                    throw new InvalidOperationException("Conectada · modelo: " + connection.Model + ". Este perfil precisa do driver Windows; use uma fila instalada ou o caminho \\\\computador\\impressora.");
                // This only updates memory; SaveValues later overwrites it with the text box
                // contents, and it is persisted only on save.
                _settings.AssetNetworkPrinterIp = address;
                var endpoint = connection.Endpoint;
                if (!AssetPrinterBox.Items.Contains(endpoint)) AssetPrinterBox.Items.Add(endpoint);
                AssetPrinterBox.SelectedItem = endpoint;
                AssetNetworkStatusText.Text = "● Conectada · Modelo: " + connection.Model + " · " + endpoint;
                AssetNetworkStatusText.Foreground = (Brush)FindResource("Cyan");
                BottomStatus.Text = "Impressora patrimonial validada e selecionada.";
            }
            catch (Exception ex)
            {
                AssetNetworkStatusText.Text = "Erro · " + ex.Message;
                AssetNetworkStatusText.Foreground = Brushes.OrangeRed;
                BottomStatus.Text = "Não foi possível usar a impressora patrimonial informada.";
            }
        }

        /// <summary>
        /// Same flow as the asset handler, but it uses the box printer's profile, combo and status
        /// text.
        /// </summary>
        private async void UseNetworkIp_Click(object sender, RoutedEventArgs e)
        {
            var address = NetworkIpBox.Text.Trim();
            NetworkStatusText.Text = "Validando endereço e consultando o modelo…";
            NetworkStatusText.Foreground = (Brush)FindResource("Muted");
            try
            {
                var profile = ProfileName(ProfileBox);
                var connection = await NetworkPrinterProbe.ProbeAsync(address, profile);
                if (connection.DirectTcp && !PrinterEngine.SupportsRawEpl(ProfileKey()))
                    throw new InvalidOperationException("Conectada · modelo: " + connection.Model + ". Este perfil precisa do driver Windows; use uma fila instalada ou o caminho \\\\computador\\impressora.");
                _settings.NetworkPrinterIp = address;
                var endpoint = connection.Endpoint;
                if (!PrinterBox.Items.Contains(endpoint)) PrinterBox.Items.Add(endpoint);
                PrinterBox.SelectedItem = endpoint;
                NetworkStatusText.Text = "● Conectada · Modelo: " + connection.Model + " · " + endpoint;
                NetworkStatusText.Foreground = (Brush)FindResource("Cyan");
                BottomStatus.Text = "Impressora de caixa validada e selecionada.";
            }
            catch (Exception ex)
            {
                NetworkStatusText.Text = "Erro · " + ex.Message;
                NetworkStatusText.Foreground = Brushes.OrangeRed;
                BottomStatus.Text = "Não foi possível usar a impressora de caixa informada.";
            }
        }

        /// <summary>
        /// If validation fails in SaveValues, nothing is persisted and the worker is not started.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveValues();
                _store.Save(_settings);
                _worker.Start();
                BottomStatus.Text = "Configuração salva. O agente já está consultando a fila do painel.";
            }
            catch (Exception ex) { BottomStatus.Text = "Não foi possível salvar: " + ex.Message; }
        }

        /// <summary>
        /// Every field is read from the controls, so any in-memory change made elsewhere, such as a
        /// probed IP, is replaced by what the form currently shows.
        /// </summary>
        private void SaveValues()
        {
            // Valida antes de escrever: um espaço recusado não deixa as configurações em uso meio alteradas.
            if (!double.TryParse(GapBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var gap) || gap < 0 || gap > 30)
                throw new InvalidOperationException("Informe um espaço ou tarja entre 0 e 30 mm.");
            _settings.PortalUrl = SettingsStore.NormalizePortal(PortalBox.Text);
            // A blank station name falls back to the machine name; otherwise the name is stored
            // trimmed.
            _settings.StationName = string.IsNullOrWhiteSpace(StationNameBox.Text) ? Environment.MachineName : StationNameBox.Text.Trim();
            // An empty selection is stored as an empty string, never null.
            _settings.AssetPrinterName = Convert.ToString(AssetPrinterBox.SelectedItem)?.Trim() ?? "";
            _settings.PrinterName = Convert.ToString(PrinterBox.SelectedItem)?.Trim() ?? "";
            _settings.PrinterSelectionConfigured = true;
            _settings.AssetNetworkPrinterIp = AssetNetworkIpBox.Text.Trim();
            _settings.NetworkPrinterIp = NetworkIpBox.Text.Trim();
            _settings.AssetPrinterProfileKey = AssetProfileKey();
            _settings.PrinterProfileKey = ProfileKey();
            // Falls back to "BlackMark" only when no sensor item is selected.
            _settings.SensorMode = (SensorBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "BlackMark";
            _settings.GapOrMarkMm = gap;
            _settings.Rotate180 = RotateCheck.IsChecked == true;
            _settings.AgentEnabled = EnabledCheck.IsChecked == true;
            _settings.StartWithWindows = StartupCheck.IsChecked == true;
        }

        /// <summary>
        /// Validated form values are applied to _settings even if the dialog is later cancelled; in
        /// that case they are kept in memory but not written by the store.
        /// </summary>
        private void OpenPrintSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveValues();
                var window = new PrintSettingsWindow(_settings) { Owner = this };
                if (window.ShowDialog() == true)
                {
                    _store.Save(_settings);
                    // The labels are refreshed after a confirmed dialog so they reflect the
                    // current AssetFormat and DefectFormat.
                    UpdateFormatLabels();
                    BottomStatus.Text = "Formatos e margens salvos.";
                }
            }
            catch (Exception ex) { BottomStatus.Text = "Não foi possível abrir as configurações: " + ex.Message; }
        }

        /// <summary>
        /// Any value other than "100x75", including null, shows the default size. An asset format
        /// of "100x75" shows 100 × 75, and anything else shows 34 × 21,5.
        /// </summary>
        private void UpdateFormatLabels()
        {
            var asset = _settings.AssetFormat == "100x75" ? "100 × 75" : "34 × 21,5";
            var defect = _settings.DefectFormat == "100x75" ? "100 × 75" : "100 × 150";
            AssetFormatText.Text = "PATRIMONIAL · ETIQUETA " + asset + " MM";
            DefectFormatText.Text = "CAIXA / DEFEITOS · ETIQUETA " + defect + " MM";
            TestAssetButton.Content = "Testar patrimonial " + asset;
            TestDefectButton.Content = "Testar defeitos " + defect;
        }

        /// <summary>
        /// The button stays disabled until the attempt ends. Polling every 3 seconds against a code
        /// valid for 60 seconds allows at most 20 status checks. A cancelled attempt ends quietly,
        /// without touching the status text.
        /// </summary>
        private async void PairButton_Click(object sender, RoutedEventArgs e)
        {
            _pairing?.Cancel();
            _pairing = new CancellationTokenSource();
            PairButton.IsEnabled = false;
            try
            {
                SaveValues();
                var request = await _portal.RequestPairingAsync(_settings, _pairing.Token);
                PairingCodeText.Text = request.RequestCode;
                AuthorizationText.Text = "Aguardando aprovação em Configurações → Estações…";
                while (DateTime.UtcNow < request.ExpiresAtUtc)
                {
                    await Task.Delay(3000, _pairing.Token);
                    var status = await _portal.GetPairingStatusAsync(_settings, request, _pairing.Token);
                    // An authorized reply with a blank token is not accepted; it falls through to
                    // the status check below.
                    if (status.Authorized && !string.IsNullOrWhiteSpace(status.Token))
                    {
                        _settings.Token = status.Token;
                        // The token is persisted immediately, so authorization survives even if
                        // the user never presses save.
                        _store.Save(_settings);
                        AuthorizationText.Text = "Estação autorizada e agente online";
                        PairingCodeText.Text = "";
                        PairButton.Content = "Gerar nova autorização";
                        return;
                    }
                    // Any status other than "pending", compared case-insensitively, ends the
                    // attempt, using the server message or a default text.
                    if (!string.Equals(status.Status, "pending", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(status.Message ?? "Autorização não aprovada.");
                }
                // Reached only when the expiry passes without a decision.
                throw new TimeoutException("O código expirou. Gere uma nova solicitação.");
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { AuthorizationText.Text = "Falha: " + ex.Message; }
            finally { PairButton.IsEnabled = true; }
        }

        /// <summary>
        /// Prints synchronously on the UI thread, so the window waits until PrinterEngine.Print
        /// returns or throws. Failures are both logged and shown.
        /// </summary>
        private void TestPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveValues();
                var data = TestData("EQ-DEFEITO");
                PrinterEngine.Print(_settings, new AgentPrintJob(0, 1, "2", data, null));
                // Uses the same format rule as UpdateFormatLabels for the defect label.
                var sheetFormat = _settings.DefectFormat == "100x75" ? "100 × 75" : "100 × 150";
                AgentLog.Write("Teste " + sheetFormat + " enviado para " + _settings.PrinterName, null);
                BottomStatus.Text = "Teste " + sheetFormat + " enviado para a impressora de caixa: " + _settings.PrinterName;
            }
            catch (Exception ex)
            {
                AgentLog.Write("Falha no teste de defeitos", ex);
                BottomStatus.Text = "Falha no teste da impressora de caixa: " + ex.Message;
            }
        }

        private void TestAssetPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveValues();
                var data = TestData("EQ-TESTE");
                // This job differs from the box/defect test only in the equipment id and the third
                // argument, "1" instead of "2".
                PrinterEngine.Print(_settings, new AgentPrintJob(0, 1, "1", data, null));
                AgentLog.Write("Teste patrimonial enviado para " + _settings.AssetPrinterName, null);
                BottomStatus.Text = "Teste patrimonial enviado para: " + _settings.AssetPrinterName;
            }
            catch (Exception ex)
            {
                AgentLog.Write("Falha no teste patrimonial", ex);
                BottomStatus.Text = "Falha no teste da impressora patrimonial: " + ex.Message;
            }
        }
        /// <summary>
        /// The timestamp is local time. The link is appended to PortalUrl, which SaveValues has
        /// already normalized because each test calls it first.
        /// </summary>
        private DefectLabelData TestData(string equipmentId)
        {
            return new DefectLabelData(
                equipmentId,
                "TESTE-L42",
                "LORVIMEX",
                "Teste de impressão",
                "Notebook",
                "TESTE",
                "Intel Core i5-1235U",
                "16 GB DDR4",
                "SSD 512 GB",
                "",
                "Equipe LORVIMEX",
                DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"),
                _settings.PortalUrl + "/?page=etiquetas",
                [new DefectItem("Teste do agente", "Fila e mídia configuradas"), new DefectItem("QR Code", "Leitura da ficha completa")],
                null,
                "",
                "",
                "");
        }
        /// <summary>
        /// Maps a profile key to the page opened by the driver button; keys missing from this map
        /// have no driver link.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> DriverUrls = new Dictionary<string, string>
        {
            ["elgin_l42"] = "https://www.elgin.com.br/automacao-comercial/impressora-de-etiqueta",
            ["zebra_zd421"] = "https://www.zebra.com/us/en/support-downloads/printers/desktop/zd421.html",
            ["argox_os214plus"] = "https://www.argox.com/download/drivers/",
            ["tsc_te200"] = "https://latam.tscprinters.com/en/downloads"
        };
    }
}
