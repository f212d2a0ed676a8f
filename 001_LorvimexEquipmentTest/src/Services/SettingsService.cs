using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lorvimex.EquipmentTest.Models;

namespace Lorvimex.EquipmentTest.Services;

/// <summary>
/// Configuração da estação em %LOCALAPPDATA%\Lorvimex\EquipmentTest\settings.json.
/// O Print Agent lê o mesmo arquivo (MigrateEquipmentTestSettings), por isso os nomes seguem AppSettings
/// e o token/senha ficam apenas protegidos por DPAPI do usuário atual, em base64.
/// </summary>
public sealed class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _path;

    public SettingsService(string? storageRoot = null)
    {
        // storageRoot overrides only the folder. The file name is always settings.json.
        var root = storageRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorvimex", "EquipmentTest");
        _path = Path.Combine(root, "settings.json");
    }

    public AppSettings Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                // An unreadable or invalid file yields defaults. A secret that fails to decrypt
                // becomes empty while the other settings are kept.
                var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), JsonOptions) ?? new AppSettings();
                settings.PortalApiToken = Unprotect(settings.ProtectedPortalApiToken);
                settings.PortalPassword = Unprotect(settings.ProtectedPortalPassword);
                return settings;
            }
        }
        catch { }
        return new AppSettings();
    }

    public void Save(AppSettings settings)
    {
        // Overwrites the Protected fields on the caller's object before serializing it.
        settings.ProtectedPortalApiToken = Protect(settings.PortalApiToken);
        settings.ProtectedPortalPassword = Protect(settings.PortalPassword);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, JsonOptions));
    }

    public static string NormalizePortalBaseUrl(string? value)
    {
        var text = (value ?? string.Empty).Trim().TrimEnd('/');
        // Trailing slashes are removed. Anything other than an absolute, non-loopback HTTPS URL
        // yields an empty string.
        return Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && !uri.IsLoopback
            ? text
            : "";
    }

    /// <summary>
    /// Blank secrets are stored as an empty string and are not encrypted.
    /// </summary>
    private static string Protect(string value) => string.IsNullOrWhiteSpace(value)
        ? string.Empty
        : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));

    private static string Unprotect(string value)
    {
        try { return string.IsNullOrWhiteSpace(value) ? string.Empty : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser)); }
        catch { return string.Empty; }
    }
}
