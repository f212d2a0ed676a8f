/*
 * Holds the print agent's stored settings, the records used for pairing, polling print jobs and
 * defect labels, and a probe that checks a network printer address. AgentSettings is serialized
 * with System.Text.Json, and Token is left out of that output. NetworkPrinterProbe.ProbeAsync
 * accepts either a UNC path or an IPv4 address with an optional port. A UNC path is returned as a
 * Windows queue without being contacted. An IP address is connected to over TCP and asked for a
 * model name.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Net.Sockets;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using Microsoft.Win32;
using QRCoder;

namespace Lorvimex.PrintAgent;

/// <summary>
/// Asset and defect labels have separate size, margin and sensor settings. For the default asset
/// layout, three 34 mm columns with no gap plus a 1.7 mm left margin take 103.7 mm of the 105 mm
/// page.
/// </summary>
public sealed class AgentSettings
{
    public string PortalUrl { get; set; } = "https://test-equipment.portal.example";
    public string StationName { get; set; } = Environment.MachineName;
    public string ProtectedToken { get; set; } = "";
    /// <summary>
    /// JsonIgnore keeps the plain token out of the serialized settings, so only ProtectedToken is
    /// written.
    /// </summary>
    [JsonIgnore] public string Token { get; set; } = "";
    public string AssetPrinterName { get; set; } = "";
    public string PrinterName { get; set; } = "";
    public bool PrinterSelectionConfigured { get; set; }
    public string AssetNetworkPrinterIp { get; set; } = "";
    public string NetworkPrinterIp { get; set; } = "";
    public string AssetPrinterProfileKey { get; set; } = "elgin_l42";
    public string PrinterProfileKey { get; set; } = "elgin_l42";
    public string AssetFormat { get; set; } = "34x21.5x3";
    public double AssetLabelWidthMm { get; set; } = 34;
    public double AssetLabelHeightMm { get; set; } = 21.5;
    public double AssetPageWidthMm { get; set; } = 105;
    public double AssetPageHeightMm { get; set; } = 25;
    public double AssetMarginLeftMm { get; set; } = 1.7;
    public double AssetMarginTopMm { get; set; } = 0;
    public double AssetHorizontalGapMm { get; set; } = 0;
    public int AssetColumns { get; set; } = 3;
    public double AssetFontScale { get; set; } = 1.0;
    public string AssetSensorMode { get; set; } = "Gap";
    public double AssetGapOrMarkMm { get; set; } = 3;
    public double AssetSensorOffsetMm { get; set; } = 0;
    public bool AssetRotate180 { get; set; } = false;
    public string DefectFormat { get; set; } = "100x150";
    public double DefectLabelWidthMm { get; set; } = 100;
    public double DefectLabelHeightMm { get; set; } = 150;
    public double DefectPageWidthMm { get; set; } = 102.5;
    public double DefectPageHeightMm { get; set; } = 150;
    public double DefectMarginLeftMm { get; set; } = 1.25;
    public double DefectMarginTopMm { get; set; } = 0;
    public string SensorMode { get; set; } = "BlackMark";
    public double GapOrMarkMm { get; set; } = 3;
    public double SensorOffsetMm { get; set; } = 0;
    public bool Rotate180 { get; set; } = false;
    public bool NetworkRotationCorrectionV2 { get; set; } = true;
    public bool StartWithWindows { get; set; } = true;
    public bool AgentEnabled { get; set; } = true;
}

public sealed record PairingRequest(int RequestId, string RequestCode, string Secret, DateTime ExpiresAtUtc);
public sealed record PairingStatus(string Status, bool Authorized, string Token, string Message);
public sealed record DefectItem(string Name, string Detail);
public sealed record DefectLabelData(
    string EquipmentId,
    string SerialNumber,
    string Manufacturer,
    string Model,
    string Category,
    string Lot,
    string Processor,
    string Memory,
    string Storage,
    string Gpu,
    string Technician,
    string PrintedAt,
    string LookupUrl,
    List<DefectItem> Defects,
    int? BatteryRuntimeMinutes = null,
    string ScreenSize = "",
    string ScreenResolution = "",
    string MonitorInputs = "");

public sealed record AgentPrintJob(int Id, int Copies, string Profile, DefectLabelData Label, List<DefectLabelData>? Labels);
public sealed record AgentPollResult(bool Ok, AgentPrintJob? Job, string? Message);
public sealed record ConnectedPrinterMatch(string ProfileKey, string Name);
public sealed record NetworkPrinterConnection(bool DirectTcp, string Model, string Endpoint);

/// <summary>
/// Valida o endereço informado em "Usar IP": um IP (porta 9100 por padrão) é consultado por TCP,
/// um caminho \\computador\impressora fica com a fila do Windows.
/// </summary>
public static class NetworkPrinterProbe
{
    /// <summary>
    /// This port is used when the address has no ":port" part.
    /// </summary>
    internal const int DefaultPort = 9100;
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

    public static async Task<NetworkPrinterConnection> ProbeAsync(string address, string profileName)
    {
        // A null address is treated as empty and rejected with the same message.
        var text = (address ?? string.Empty).Trim();
        if (text.Length == 0) throw new InvalidOperationException("Informe o IP ou o caminho da impressora.");
        if (text.StartsWith(@"\\", StringComparison.Ordinal))
        {
            // Leading and trailing backslashes are removed before splitting, so only host and
            // printer segments are counted. For example, \\pc\queue gives 2 and is accepted, while
            // \\pc or \\pc\a\b is rejected. No connection is attempted for a UNC path.
            if (text.Trim('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries).Length != 2)
                throw new InvalidOperationException("Caminho de rede inválido. Use \\\\computador\\impressora.");
            return new NetworkPrinterConnection(false, profileName, text);
        }

        // Splitting on ':' means any address with more than one colon is rejected, and the first
        // part must parse as IPv4.
        var parts = text.Split(':');
        if (parts.Length > 2 || !System.Net.IPAddress.TryParse(parts[0], out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
            throw new InvalidOperationException("Endereço inválido. Use o IP da impressora, por exemplo 192.168.0.50 ou 192.168.0.50:9100.");
        int port = DefaultPort;
        // A port that is not numeric or is outside 1 to 65535 fails here. Without a suffix, port
        // stays at 9100.
        if (parts.Length == 2 && (!int.TryParse(parts[1], out port) || port is < 1 or > 65535))
            throw new InvalidOperationException("Porta inválida.");

        using var client = new TcpClient();
        // One token covers both the connect and the identification exchange, so the 3 seconds are
        // shared by both steps, not given to each.
        using var cts = new CancellationTokenSource(Timeout);
        // Refused connections and timeouts are turned into InvalidOperationException, the same
        // exception type that the validation errors above use.
        try { await client.ConnectAsync(ip, port, cts.Token); }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            throw new InvalidOperationException($"A impressora não respondeu em {ip}:{port}.");
        }

        // ~HI pede a identificação (modelo, firmware); sem resposta, fica o perfil escolhido.
        var model = "";
        try
        {
            var stream = client.GetStream();
            await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes("~HI\r\n"), cts.Token);
            var buffer = new byte[256];
            // A single read of at most 256 bytes is taken, so a longer reply is cut short. A read
            // of zero bytes leaves the model empty.
            int read = await stream.ReadAsync(buffer, cts.Token);
            // STX/ETX framing, line endings and spaces are trimmed. The model is the first
            // comma-separated field, so a reply of "ABC,V1" gives "ABC".
            var reply = System.Text.Encoding.ASCII.GetString(buffer, 0, read).Trim('\x02', '\x03', '\r', '\n', ' ');
            model = reply.Split(',')[0].Trim();
        }
        catch (Exception ex) when (ex is System.IO.IOException or SocketException or OperationCanceledException) { }
        return new NetworkPrinterConnection(true, string.IsNullOrWhiteSpace(model) ? profileName : model, $"tcp://{ip}:{port}");
    }
}
