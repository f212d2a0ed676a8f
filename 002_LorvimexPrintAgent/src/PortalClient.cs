/*
 * Pairs a print station with the portal and then carries its authorised traffic, all as JSON
 * POSTs. Pairing sends a locally made secret, and status checks send the returned request id with
 * that same secret until the portal answers with a token. Claim, report and heartbeat calls all
 * need that token in the settings and share one helper that sends it as a Bearer header. Every
 * response passes through one check that turns a non-success status into an
 * InvalidOperationException.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorvimex.PrintAgent;

public sealed class PortalClient
{
    /// <summary>
    /// One client is shared by all calls on an instance, and the 20-second timeout applies to each
    /// request separately.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Web defaults give camelCase names, so the anonymous payload members are sent as written and
    /// fields such as requestId fill the records' RequestId.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };

    public async Task<PairingRequest> RequestPairingAsync(AgentSettings settings, CancellationToken ct)
    {
        // 32 random bytes become 64 lowercase hex characters, and the caller must keep them,
        // because the status check has to send the same value back.
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        using var request = new HttpRequestMessage(HttpMethod.Post, Base(settings) + "/api/v1/station-request.php");
        request.Content = JsonContent.Create(new { secret, stationName = settings.StationName, hostname = Environment.MachineName, windowsVersion = Environment.OSVersion.VersionString, agentVersion = "Print Agent 1.2.5" }, options: JsonOptions);
        using var response = await _http.SendAsync(request, ct);
        var content = await response.Content.ReadAsStringAsync(ct);
        Ensure(response, content);
        var data = JsonSerializer.Deserialize<PairingResponse>(content, JsonOptions) ?? throw new InvalidOperationException("Resposta de pareamento inválida.");
        // The expiry is set locally to the current UTC time plus 15 minutes when the reply
        // arrives.
        return new PairingRequest(data.RequestId, data.RequestCode, secret, DateTime.UtcNow.AddMinutes(15));
    }

    public async Task<PairingStatus> GetPairingStatusAsync(AgentSettings settings, PairingRequest pairing, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Base(settings) + "/api/v1/station-status.php");
        request.Content = JsonContent.Create(new { requestId = pairing.RequestId, secret = pairing.Secret }, options: JsonOptions);
        using var response = await _http.SendAsync(request, ct);
        var content = await response.Content.ReadAsStringAsync(ct);
        Ensure(response, content);
        var data = JsonSerializer.Deserialize<PairingStatusResponse>(content, JsonOptions) ?? throw new InvalidOperationException("Estado de pareamento inválido.");
        // Token and Message may be null, for example while the request still waits for approval.
        return new PairingStatus(data.Status, data.Authorized, data.Token, data.Message);
    }

    public async Task<AgentPollResult> PollAsync(AgentSettings settings, IReadOnlyList<string> printers, string? lastError, CancellationToken ct)
    {
        // The caller supplies the printer list here, while report and heartbeat read the installed
        // printers themselves. A reply that deserializes to null, such as the literal null,
        // becomes a result of false with no job, so callers always get an object.
        return await SendAgentAsync<AgentPollResult>(settings, new
        {
            action = "claim",
            stationName = settings.StationName,
            hostname = Environment.MachineName,
            appVersion = "1.2.5",
            printers,
            assetPrinterName = settings.AssetPrinterName,
            printerName = settings.PrinterName,
            profileKey = settings.PrinterProfileKey,
            supportsRawEpl = PrinterEngine.SupportsRawEpl(settings.PrinterProfileKey),
            lastError
        }, ct) ?? new AgentPollResult(false, null, null);
    }

    public async Task ReportAsync(AgentSettings settings, int jobId, bool success, string error, CancellationToken ct)
    {
        // The success flag picks the action: true sends complete, false sends failed with the
        // given error text.
        await SendAgentAsync<object>(settings, new
        {
            action = success ? "complete" : "failed",
            jobId,
            error,
            stationName = settings.StationName,
            hostname = Environment.MachineName,
            appVersion = "1.2.5",
            printers = PrinterEngine.GetInstalledPrinters(),
            assetPrinterName = settings.AssetPrinterName,
            printerName = settings.PrinterName,
            profileKey = settings.PrinterProfileKey,
            supportsRawEpl = PrinterEngine.SupportsRawEpl(settings.PrinterProfileKey)
        }, ct);
    }

    public async Task HeartbeatAsync(AgentSettings settings, CancellationToken ct)
    {
        await SendAgentAsync<object>(settings, new
        {
            action = "heartbeat",
            stationName = settings.StationName,
            hostname = Environment.MachineName,
            appVersion = "1.2.5",
            printers = PrinterEngine.GetInstalledPrinters(),
            assetPrinterName = settings.AssetPrinterName,
            printerName = settings.PrinterName,
            profileKey = settings.PrinterProfileKey,
            supportsRawEpl = PrinterEngine.SupportsRawEpl(settings.PrinterProfileKey)
        }, ct);
    }


    /// <summary>
    /// This throws before any network call when the token is missing or blank. The token is trimmed
    /// so that stray whitespace does not end up in the header.
    /// </summary>
    private async Task<T?> SendAgentAsync<T>(AgentSettings settings, object content, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(settings.Token)) throw new InvalidOperationException("Esta estação ainda não foi autorizada.");
        using var request = new HttpRequestMessage(HttpMethod.Post, Base(settings) + "/api/v1/print-agent.php");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", settings.Token.Trim());
        request.Content = JsonContent.Create(content, options: JsonOptions);
        using var response = await _http.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        Ensure(response, body);
        // When T is object the parsed body comes back untyped, and report and heartbeat discard
        // it.
        return JsonSerializer.Deserialize<T>(body, JsonOptions);
    }

    private static string Base(AgentSettings settings) => SettingsStore.NormalizePortal(settings.PortalUrl);

    private static void Ensure(HttpResponseMessage response, string body)
    {
        // On a non-success status the error text from a JSON body is used if present. Otherwise
        // the message carries only the numeric code, so a 502 gives "Portal respondeu 502.".
        if (response.IsSuccessStatusCode) return;
        try
        {
            var error = JsonSerializer.Deserialize<ErrorResponse>(body, JsonOptions)?.Error;
            throw new InvalidOperationException(error ?? $"Portal respondeu {(int)response.StatusCode}.");
        }
        catch (JsonException) { throw new InvalidOperationException($"Portal respondeu {(int)response.StatusCode}."); }
    }

    private sealed record PairingResponse(bool Ok, int RequestId, string RequestCode, string Status, string ExpiresAt);
    private sealed record PairingStatusResponse(bool Ok, string RequestCode, string Status, bool Authorized, string? Token, string? Message, string ExpiresAt);
    private sealed record ErrorResponse(string? Error);
}
