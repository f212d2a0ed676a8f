/*
 * Stores the agent's settings as indented JSON under the user's local application data folder. The
 * portal token is encrypted for the current Windows user, and the start-at-sign-in choice lives in
 * the registry Run key rather than in the file. Load fills in properties that older files lack and
 * saves the upgraded file once. When there is no readable file, Load imports from the
 * EquipmentTest settings or returns defaults. Save normalizes the portal address, encrypts the
 * token, writes the file and then applies the startup choice.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace Lorvimex.PrintAgent;

public sealed class SettingsStore
{
    /// <summary>
    /// Per-user Run key; a string value named RunName there makes Windows start the agent at
    /// sign-in.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunName = "LORVIMEX Print Agent";
    private readonly string _path;

    /// <summary>
    /// The folder is created here so that Save can write the file without checking first.
    /// </summary>
    public SettingsStore()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorvimex", "PrintAgent");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "settings.json");
    }

    public AgentSettings Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                var raw = File.ReadAllText(_path);
                var value = JsonSerializer.Deserialize<AgentSettings>(raw) ?? new AgentSettings();
                // The decrypted token and the registry's startup state replace whatever the file
                // held for those properties.
                value.Token = Unprotect(value.ProtectedToken);
                value.StartWithWindows = IsStartupEnabled();
                // The raw JSON is parsed a second time because deserialization fills absent
                // properties with defaults. Only the document shows whether a property was
                // actually in the file.
                using var doc = JsonDocument.Parse(raw);
                var hasAssetProfile = doc.RootElement.TryGetProperty(nameof(AgentSettings.AssetPrinterProfileKey), out _);
                var hasNetworkRotationCorrection = doc.RootElement.TryGetProperty(nameof(AgentSettings.NetworkRotationCorrectionV2), out _);
                var migrated = !hasAssetProfile || !hasNetworkRotationCorrection;
                if (!hasAssetProfile) value.AssetPrinterProfileKey = value.PrinterProfileKey;
                // Files written before the rotation marker existed get both rotations cleared. The
                // marker is then set, so this reset runs once.
                if (!hasNetworkRotationCorrection)
                {
                    value.AssetRotate180 = false;
                    value.Rotate180 = false;
                    value.NetworkRotationCorrectionV2 = true;
                }
                // Until printers have been chosen in the agent, non-empty printer names from the
                // EquipmentTest file override the stored ones.
                if (!value.PrinterSelectionConfigured)
                {
                    var legacyAssetPrinter = LegacyPrinter("DefaultPrinterName");
                    var legacyDefectPrinter = LegacyPrinter("DefectPrinterName");
                    if (!string.IsNullOrWhiteSpace(legacyAssetPrinter)) value.AssetPrinterName = legacyAssetPrinter;
                    if (!string.IsNullOrWhiteSpace(legacyDefectPrinter)) value.PrinterName = legacyDefectPrinter;
                }
                else if (string.IsNullOrWhiteSpace(value.AssetPrinterName))
                {
                    value.AssetPrinterName = LegacyPrinter("DefaultPrinterName");
                }
                // The upgraded file is saved once so the next Load skips migration. A failed write
                // is ignored and the migrated values are still returned.
                if (migrated) { try { Save(value); } catch { } }
                return value;
            }
        }
        catch { }
        // Reached when there is no file or reading it threw. An import from EquipmentTest is saved
        // immediately.
        var fromEquipmentTest = MigrateEquipmentTestSettings();
        if (fromEquipmentTest != null) { try { Save(fromEquipmentTest); } catch { } return fromEquipmentTest; }
        return new AgentSettings { StartWithWindows = IsStartupEnabled() };
    }

    public void Save(AgentSettings value)
    {
        value.PortalUrl = NormalizePortal(value.PortalUrl);
        value.ProtectedToken = Protect(value.Token);
        File.WriteAllText(_path, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
        // Startup is applied after the file write, so a write failure leaves the registry
        // unchanged.
        SetStartup(value.StartWithWindows);
    }

    /// <summary>
    /// Trims whitespace and trailing slashes. Anything that is not an absolute https address, or
    /// that points to loopback, becomes the built-in default portal.
    /// </summary>
    public static string NormalizePortal(string value)
    {
        var text = (value ?? string.Empty).Trim().TrimEnd('/');
        return Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && !uri.IsLoopback
            ? text
            : "https://label-portal.example";
    }

    /// <summary>
    /// Blank tokens are stored as an empty string. Others are encrypted with DPAPI for the current
    /// user and Base64-encoded.
    /// </summary>
    private static string Protect(string value) => string.IsNullOrWhiteSpace(value)
        ? string.Empty
        : Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(value), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));

    /// <summary>
    /// Any failure, such as bad Base64 or data encrypted by another user, yields an empty token, so
    /// the token must be entered again.
    /// </summary>
    private static string Unprotect(string value)
    {
        try { return string.IsNullOrWhiteSpace(value) ? string.Empty : System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(value), null, System.Security.Cryptography.DataProtectionScope.CurrentUser)); }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Returns null when the EquipmentTest file is missing or unreadable. StartWithWindows is true,
    /// so the Save that follows registers startup.
    /// </summary>
    private static AgentSettings? MigrateEquipmentTestSettings()
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorvimex", "EquipmentTest", "settings.json");
            if (!File.Exists(path)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            return new AgentSettings
            {
                PortalUrl = NormalizePortal(ReadString(root, "PortalBaseUrl", "https://label-portal.example")),
                StationName = Environment.MachineName,
                Token = Unprotect(ReadString(root, "ProtectedPortalApiToken")),
                AssetPrinterName = ReadString(root, "DefaultPrinterName"),
                PrinterName = ReadString(root, "DefectPrinterName"),
                PrinterSelectionConfigured = false,
                AssetPrinterProfileKey = "elgin_l42",
                PrinterProfileKey = "elgin_l42",
                SensorMode = ReadString(root, "DefectSensorMode", "BlackMark"),
                GapOrMarkMm = Number(root, "DefectGapOrMarkMm", 3d),
                SensorOffsetMm = Number(root, "DefectSensorOffsetMm", 0d),
                Rotate180 = false,
                StartWithWindows = true,
                AgentEnabled = true
            };
        }
        catch { return null; }

        // Uses the fallback when the property is missing or is not a number.
        static double Number(JsonElement root, string name, double fallback) => root.TryGetProperty(name, out var value) && value.TryGetDouble(out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Returns an empty string when the file or property is missing, the property is not a string,
    /// or parsing fails.
    /// </summary>
    private static string LegacyPrinter(string property)
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorvimex", "EquipmentTest", "settings.json");
            if (!File.Exists(path)) return string.Empty;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;
        }
        catch { return string.Empty; }
    }

    private static bool IsStartupEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // Only a string value counts as enabled.
        return key?.GetValue(RunName) is string;
    }

    private static void SetStartup(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, true);
        if (enabled)
        {
            var executable = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
            // When the executable path is unknown, nothing is written and any existing value
            // stays.
            if (!string.IsNullOrWhiteSpace(executable)) key.SetValue(RunName, $"\"{executable}\" --startup");
        }
        else key.DeleteValue(RunName, false);
    }

    /// <summary>
    /// Returns the fallback when the property is missing or is not a JSON string.
    /// </summary>
    internal static string ReadString(JsonElement root, string name, string fallback = "") =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? fallback : fallback;
}
