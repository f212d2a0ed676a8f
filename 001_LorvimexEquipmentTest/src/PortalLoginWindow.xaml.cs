/*
 * Runs a modal sign-in that either checks credentials against the portal service or, through the
 * offline button, builds a local PortalUser from cached settings or the typed name. On success it
 * sets DialogResult true and exposes the user, the entered credentials, OfflineMode and the
 * remember choice for the caller. A successful online login writes the user's identity into the
 * shared AppSettings object, and a later offline sign-in reads it back. The connection dialog
 * edits that same object, which is then saved through SettingsService.
 */
using System.Windows;
using System.Windows.Media;
using System.Diagnostics;
using Lorvimex.EquipmentTest.Models;
using Lorvimex.EquipmentTest.Services;

namespace Lorvimex.EquipmentTest;

public partial class PortalLoginWindow : Window
{
    private readonly PortalIntegrationService _portal;
    private readonly AppSettings _settings;

    /// <summary>
    /// Assigned on every path that sets DialogResult true, so callers should read it only after a
    /// successful dialog.
    /// </summary>
    public PortalUser AuthenticatedUser { get; private set; } = null!;
    public bool RememberPassword => RememberPasswordCheck.IsChecked == true;
    public bool OfflineMode { get; private set; }
    public string EnteredUsername { get; private set; } = "";
    public string EnteredPassword { get; private set; } = "";

    private readonly SettingsService _settingsService = new();

    public PortalLoginWindow(PortalIntegrationService portal, AppSettings settings)
    {
        InitializeComponent();
        _portal = portal;
        _settings = settings;
        UsernameBox.Text = settings.LastPortalUsername;
        PasswordBox.Password = settings.PortalPassword;
        // The remember box starts checked only when a password is already stored in settings.
        RememberPasswordCheck.IsChecked = !string.IsNullOrWhiteSpace(settings.PortalPassword);
        // After loading, focus goes to the username box if it is blank, otherwise straight to the
        // password box.
        Loaded += (_, _) => (string.IsNullOrWhiteSpace(UsernameBox.Text) ? (UIElement)UsernameBox : PasswordBox).Focus();
        if (string.IsNullOrWhiteSpace(settings.PortalApiToken))
        {
            StatusText.Foreground = (Brush)FindResource("Running");
            StatusText.Text = "Esta bancada ainda precisa ser autorizada. Use “Configurar conexão” e solicite a autorização pelo painel.";
        }
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        // The username is checked with IsNullOrWhiteSpace but the password only with
        // IsNullOrEmpty, so a password made of spaces is still sent.
        if (string.IsNullOrWhiteSpace(UsernameBox.Text) || string.IsNullOrEmpty(PasswordBox.Password))
        {
            StatusText.Text = "Informe usuário e senha.";
            return;
        }

        // The button stays disabled while authentication is awaited so a second click can't start
        // a parallel request. The finally block re-enables it whether the call succeeds or throws.
        LoginButton.IsEnabled = false;
        StatusText.Foreground = (Brush)FindResource("Running");
        StatusText.Text = "Validando no portal…";
        try
        {
            EnteredUsername = UsernameBox.Text.Trim();
            EnteredPassword = PasswordBox.Password;
            AuthenticatedUser = await _portal.AuthenticateAsync(_settings, EnteredUsername, EnteredPassword);
            // These cached fields let Offline_Click rebuild this identity later without contacting
            // the portal.
            _settings.CachedPortalUserId = AuthenticatedUser.Id;
            _settings.CachedPortalUsername = AuthenticatedUser.Username;
            _settings.CachedPortalFullName = AuthenticatedUser.FullName;
            _settings.CachedPortalRole = AuthenticatedUser.Role;
            _settings.CachedPortalLoginAt = DateTime.Now;
            PasswordBox.Clear();
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // The password is cleared on failure as well as on success, and the exception message
            // is shown as-is.
            PasswordBox.Clear();
            StatusText.Foreground = (Brush)FindResource("Fail");
            StatusText.Text = ex.Message;
            PasswordBox.Focus();
        }
        finally
        {
            LoginButton.IsEnabled = true;
        }
    }

    private void Offline_Click(object sender, RoutedEventArgs e)
    {
        var typed = UsernameBox.Text.Trim();
        // A cached identity counts only when both a positive id and a username exist.
        var cached = _settings.CachedPortalUserId > 0 && !string.IsNullOrWhiteSpace(_settings.CachedPortalUsername);
        // The cached identity is reused when the box is blank or matches the cached username
        // ignoring case. For example, with "tech1" cached, typing "TECH1" reuses the cached id and
        // role, while "tech2" falls to the else branch.
        if (cached && (typed == "" || string.Equals(typed, _settings.CachedPortalUsername, StringComparison.OrdinalIgnoreCase)))
        {
            EnteredUsername = _settings.CachedPortalUsername;
            AuthenticatedUser = new PortalUser(
                _settings.CachedPortalUserId,
                _settings.CachedPortalUsername,
                string.IsNullOrWhiteSpace(_settings.CachedPortalFullName) ? _settings.CachedPortalUsername : _settings.CachedPortalFullName,
                string.IsNullOrWhiteSpace(_settings.CachedPortalRole) ? "tecnico" : _settings.CachedPortalRole);
        }
        else
        {
            // Id 0 marks an operator with no cached portal account. The display name prefers the
            // configured TechnicianName over the typed text.
            if (typed == "") { StatusText.Text = "Informe o nome do operador para trabalhar offline."; UsernameBox.Focus(); return; }
            EnteredUsername = typed;
            var name = string.IsNullOrWhiteSpace(_settings.TechnicianName) ? typed : _settings.TechnicianName;
            AuthenticatedUser = new PortalUser(0, typed, name, "tecnico");
        }
        // Offline sign-in carries no password.
        EnteredPassword = "";
        OfflineMode = true;
        PasswordBox.Clear();
        DialogResult = true;
    }

    private void RecoverPassword_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Trimming a trailing slash avoids a double slash before the query. UseShellExecute
            // opens the address in the default browser.
            Process.Start(new ProcessStartInfo(_settings.PortalBaseUrl.TrimEnd('/') + "/?page=recuperar-senha") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private void ConfigureConnection_Click(object sender, RoutedEventArgs e)
    {
        var window = new SettingsWindow(_settings) { Owner = this };
        // Cancelling the settings dialog skips saving, but any edits it already made to the shared
        // object remain.
        if (window.ShowDialog() != true)
            return;
        try
        {
            // Save errors are shown in the status line instead of propagating.
            _settingsService.Save(_settings);
            StatusText.Foreground = (Brush)FindResource("Ok");
            StatusText.Text = string.IsNullOrWhiteSpace(_settings.PortalApiToken)
                ? "Solicite a autorização desta estação pelo painel."
                : "Conexão configurada. Informe usuário e senha para entrar.";
        }
        catch (Exception ex)
        {
            StatusText.Foreground = (Brush)FindResource("Fail");
            StatusText.Text = ex.Message;
        }
    }
}
