/*
 * Talks to the portal's HTTP API for station pairing, login, lot lists, equipment codes, serial
 * lookups and diagnostic uploads, and keeps a disk outbox for uploads that cannot reach the
 * portal. Anonymous requests handle pairing; every other call goes through EnsureConfigured and
 * CreateRequest, which add the base URL and a bearer token from AppSettings. Diagnostics are
 * always written to the outbox first and the file is deleted only after the portal accepts it, so
 * a failed send stays queued for FlushOutboxAsync. One semaphore serializes every outbox write,
 * submit and flush, and the last fetched lot list is cached to disk for offline reads.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Lorvimex.EquipmentTest.Models;

namespace Lorvimex.EquipmentTest.Services;

public sealed class PortalIntegrationService
{
    /// <summary>
    /// Web defaults give camelCase property names for the portal's JSON; case-insensitive matching
    /// lets responses bind regardless of key casing. The same options are used for the outbox and
    /// lot cache files, so those files round-trip with these settings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// One client instance is shared by all calls, so the 18-second timeout set in the constructor
    /// applies to every request, including each item sent during a flush.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Directory of queued upload envelopes, one JSON file per diagnostic record; PendingCount
    /// treats each *.json file here as one pending upload.
    /// </summary>
    private readonly string _outbox;
    /// <summary>
    /// Holds the last lot list returned by GetLotsAsync, read back by GetCachedLots.
    /// </summary>
    private readonly string _lotsCache;
    /// <summary>
    /// Single-slot gate held around every outbox write, submit and flush, so a flush cannot read or
    /// delete a file while another call is writing or sending the same record.
    /// </summary>
    private readonly SemaphoreSlim _outboxGate = new(1, 1);

    /// <summary>
    /// A supplied handler replaces the default HTTP pipeline; a supplied storageRoot replaces the
    /// per-user local application data folder. Creating the outbox directory here means later
    /// writes and enumerations can assume it exists.
    /// </summary>
    public PortalIntegrationService(HttpMessageHandler? handler = null, string? storageRoot = null)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(18);
        var root = storageRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorvimex", "EquipmentTest");
        _outbox = Path.Combine(root, "outbox");
        _lotsCache = Path.Combine(root, "lots-cache.json");
        Directory.CreateDirectory(_outbox);
    }

    /// <summary>
    /// Needs both a base URL and a token. A non-success status throws with the portal's error text
    /// or a status-code message. A successful body with no lots yields an empty list, and that
    /// empty list is still written over the cache.
    /// </summary>
    public async Task<IReadOnlyList<PortalLot>> GetLotsAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        EnsureConfigured(settings);
        using var request = CreateRequest(HttpMethod.Get, settings, "api/v1/lots.php");
        using var response = await _http.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(ReadError(body, $"Portal respondeu {(int)response.StatusCode}."));
        var payload = JsonSerializer.Deserialize<LotsResponse>(body, JsonOptions);
        var lots = payload?.Lots ?? [];
        await WriteAtomicallyAsync(_lotsCache, JsonSerializer.Serialize(lots, JsonOptions), cancellationToken);
        return lots;
    }

    /// <summary>
    /// Reads the file saved by GetLotsAsync. A missing file, unreadable file, malformed JSON or a
    /// JSON null all give an empty list instead of an exception, so callers can use this when the
    /// portal is unreachable.
    /// </summary>
    public IReadOnlyList<PortalLot> GetCachedLots()
    {
        try
        {
            return File.Exists(_lotsCache)
                ? JsonSerializer.Deserialize<List<PortalLot>>(File.ReadAllText(_lotsCache), JsonOptions) ?? []
                : [];
        }
        catch { return Array.Empty<PortalLot>(); }
    }

    /// <summary>
    /// Pairing runs before any token exists, so it uses an anonymous request. 32 random bytes
    /// become a 64-character lowercase hex secret that is sent to the portal and kept in the
    /// returned request. Only that secret lets GetStationAuthorizationStatusAsync poll the request
    /// later.
    /// </summary>
    public async Task<StationPairingRequest> RequestStationAuthorizationAsync(string portalBaseUrl, string stationName, CancellationToken cancellationToken = default)
    {
        var secret = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        using var request = CreateAnonymousRequest(HttpMethod.Post, portalBaseUrl, "api/v1/station-request.php");
        request.Content = JsonContent.Create(new
        {
            secret,
            stationName,
            machineName = Environment.MachineName,
            osVersion = Environment.OSVersion.VersionString,
            appVersion = "2.4.5"
        }, options: JsonOptions);
        using var response = await _http.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(ReadError(body, "Não foi possível solicitar a autorização."));
        var payload = JsonSerializer.Deserialize<StationRequestResponse>(body, JsonOptions)
            ?? throw new InvalidOperationException("O portal não retornou uma solicitação válida.");
        // A response is rejected unless Ok is true, RequestId is at least 1 and RequestCode is
        // non-blank; a zero id or empty code therefore throws instead of starting a poll.
        if (!payload.Ok || payload.RequestId < 1 || string.IsNullOrWhiteSpace(payload.RequestCode))
            throw new InvalidOperationException("O portal não retornou uma solicitação válida.");
        // The 15-minute expiry is computed locally from the current UTC time; the ExpiresAt string
        // from the portal is not used.
        return new StationPairingRequest(payload.RequestId, payload.RequestCode, secret, DateTime.UtcNow.AddMinutes(15));
    }

    /// <summary>
    /// Sends the request id together with the secret from the pairing step. The status,
    /// authorization flag, token and message are passed through unchanged, so the caller decides
    /// what to do with a pending, refused or authorized answer.
    /// </summary>
    public async Task<StationPairingStatus> GetStationAuthorizationStatusAsync(string portalBaseUrl, StationPairingRequest pairing, CancellationToken cancellationToken = default)
    {
        using var request = CreateAnonymousRequest(HttpMethod.Post, portalBaseUrl, "api/v1/station-status.php");
        request.Content = JsonContent.Create(new { requestId = pairing.RequestId, secret = pairing.Secret }, options: JsonOptions);
        using var response = await _http.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(ReadError(body, "Não foi possível consultar a autorização."));
        var payload = JsonSerializer.Deserialize<StationStatusResponse>(body, JsonOptions)
            ?? throw new InvalidOperationException("O portal retornou um estado de autorização inválido.");
        return new StationPairingStatus(payload.Status, payload.Authorized, payload.Token, payload.Message);
    }

    /// <summary>
    /// Asks the portal for a new equipment ID; a body without one, or a JSON null, throws instead
    /// of returning null.
    /// </summary>
    public async Task<string> GenerateEquipmentCodeAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        EnsureConfigured(settings);
        using var request = CreateRequest(HttpMethod.Get, settings, "api/v1/equipment-code.php");
        using var response = await _http.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(ReadError(body, "Não foi possível gerar o ID de equipamento."));
        var payload = JsonSerializer.Deserialize<EquipmentCodeResponse>(body, JsonOptions);
        return payload?.EquipmentCode ?? throw new InvalidOperationException("O portal não retornou um ID de equipamento válido.");
    }

    /// <summary>
    /// A blank serial or the placeholder text (compared case-insensitively) returns null before the
    /// configuration check, so those inputs never throw for missing settings. Otherwise the trimmed
    /// serial is URL-escaped into the query, and null is returned unless the portal reports Found.
    /// </summary>
    public async Task<PortalEquipmentMatch?> LookupEquipmentBySerialAsync(AppSettings settings, string? serialNumber, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(serialNumber) || serialNumber.Equals("Não informado", StringComparison.OrdinalIgnoreCase)) return null;
        EnsureConfigured(settings);
        using var request = CreateRequest(HttpMethod.Get, settings, "api/v1/equipment-lookup.php?serial=" + Uri.EscapeDataString(serialNumber.Trim()));
        using var response = await _http.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(ReadError(body, "Não foi possível consultar o número de série."));
        var payload = JsonSerializer.Deserialize<EquipmentLookupResponse>(body, JsonOptions);
        return payload?.Found == true ? payload.Equipment : null;
    }

    /// <summary>
    /// Credentials go in the JSON body of a POST that also carries the station's bearer token. A
    /// response without a user throws, so a non-null result always means the portal returned one.
    /// </summary>
    public async Task<PortalUser> AuthenticateAsync(AppSettings settings, string username, string password, CancellationToken cancellationToken = default)
    {
        EnsureConfigured(settings);
        using var request = CreateRequest(HttpMethod.Post, settings, "api/v1/login.php");
        request.Content = JsonContent.Create(new { username, password }, options: JsonOptions);
        using var response = await _http.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(ReadError(body, "Não foi possível autenticar no portal."));
        var payload = JsonSerializer.Deserialize<LoginResponse>(body, JsonOptions);
        return payload?.User ?? throw new InvalidOperationException("O portal não retornou o usuário autenticado.");
    }

    /// <summary>
    /// The envelope is written to the outbox before any send, so the record survives a crash or
    /// failure during upload. On success the file is deleted; on any failure except cancellation it
    /// stays queued and an offline result with the current pending count is returned. A
    /// cancellation propagates and leaves the file on disk.
    /// </summary>
    public async Task<PortalUploadResult> SubmitOrQueueAsync(DiagnosticRecord record, int? recoveryBatchId, AppSettings settings, CancellationToken cancellationToken = default)
    {
        await _outboxGate.WaitAsync(cancellationToken);
        try
        {
            // QueuedAt uses local time; FlushOutboxAsync only uses it to break ties between
            // records with equal CompletedAt.
            var envelope = new DiagnosticUploadEnvelope(record, recoveryBatchId, DateTime.Now);
            var path = OutboxPath(envelope);
            await WriteAtomicallyAsync(path, JsonSerializer.Serialize(envelope, JsonOptions), cancellationToken);
            try
            {
                var result = await SubmitAsync(record, recoveryBatchId, settings, cancellationToken);
                File.Delete(path);
                return result;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return new PortalUploadResult(false, true, $"Modo offline · salvo neste computador · {PendingCountUnsafe()} pendente(s) para sincronizar.", null);
            }
        }
        finally { _outboxGate.Release(); }
    }

    /// <summary>
    /// Same queuing as SubmitOrQueueAsync without trying the portal; the result is always not sent
    /// and queued.
    /// </summary>
    public async Task<PortalUploadResult> QueueOnlyAsync(DiagnosticRecord record, int? recoveryBatchId, CancellationToken cancellationToken = default)
    {
        await _outboxGate.WaitAsync(cancellationToken);
        try
        {
            var envelope = new DiagnosticUploadEnvelope(record, recoveryBatchId, DateTime.Now);
            await WriteAtomicallyAsync(OutboxPath(envelope), JsonSerializer.Serialize(envelope, JsonOptions), cancellationToken);
            return new PortalUploadResult(false, true, $"Salvo localmente · {PendingCountUnsafe()} pendente(s) para sincronizar.", null);
        }
        finally { _outboxGate.Release(); }
    }

    /// <summary>
    /// Counts queued files without taking the gate, so the number can shift while a submit or flush
    /// is running; any error reading the directory gives 0.
    /// </summary>
    public int PendingCount()
    {
        try { return Directory.EnumerateFiles(_outbox, "*.json").Count(); }
        catch { return 0; }
    }

    /// <summary>
    /// Without a token, returns the current pending count and a failure message without taking the
    /// gate or touching the outbox. Only the token is checked here; a missing base URL makes the
    /// first SubmitAsync throw, which ends the flush with that error.
    /// </summary>
    public async Task<PortalFlushResult> FlushOutboxAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(settings.PortalApiToken))
            return new PortalFlushResult(0, PendingCount(), false, "Estação ainda não autorizada");
        await _outboxGate.WaitAsync(cancellationToken);
        try
        {
            var queued = new List<(string Path, DiagnosticUploadEnvelope Envelope)>();
            // All files are parsed before any upload so they can be sent in completion order. A
            // file that is not valid JSON gets an .invalid suffix, or is deleted if a file with
            // that name already exists, so it is not parsed again on the next flush.
            foreach (var path in Directory.EnumerateFiles(_outbox, "*.json"))
            {
                try
                {
                    var envelope = JsonSerializer.Deserialize<DiagnosticUploadEnvelope>(await File.ReadAllTextAsync(path, cancellationToken), JsonOptions);
                    if (envelope is not null) queued.Add((path, envelope));
                }
                catch (JsonException)
                {
                    var invalid = path + ".invalid";
                    if (File.Exists(invalid)) File.Delete(path);
                    else File.Move(path, invalid);
                }
            }
            var sent = 0;
            string? error = null;
            // Oldest completed records go first, with queue time as the tie-breaker. The loop
            // stops at the first failed upload: that file and all later ones stay queued, and the
            // failure message becomes the result's error.
            foreach (var item in queued.OrderBy(item => item.Envelope.Record.CompletedAt).ThenBy(item => item.Envelope.QueuedAt))
            {
                try
                {
                    await SubmitAsync(item.Envelope.Record, item.Envelope.RecoveryBatchId, settings, cancellationToken);
                    File.Delete(item.Path);
                    sent++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    error = ex.Message;
                    break;
                }
            }
            // Success means no upload failed. Example: five queued, third fails, result is sent 2,
            // pending 3, with the third item's error.
            return new PortalFlushResult(sent, PendingCountUnsafe(), error is null, error);
        }
        finally { _outboxGate.Release(); }
    }

    /// <summary>
    /// Builds the flat payload from the record, throws on a non-success status, and reports whether
    /// the portal marked the record as already received. A missing or null body still counts as
    /// sent, with no lookup URL.
    /// </summary>
    private async Task<PortalUploadResult> SubmitAsync(DiagnosticRecord record, int? recoveryBatchId, AppSettings settings, CancellationToken cancellationToken)
    {
        EnsureConfigured(settings);
        using var request = CreateRequest(HttpMethod.Post, settings, "api/v1/diagnostics.php");
        request.Content = JsonContent.Create(new DiagnosticPayload(record, recoveryBatchId), options: JsonOptions);
        using var response = await _http.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(ReadError(body, $"Falha HTTP {(int)response.StatusCode}"));
        var payload = JsonSerializer.Deserialize<UploadResponse>(body, JsonOptions);
        return new PortalUploadResult(true, false, payload?.Duplicate == true ? "Diagnóstico já estava sincronizado." : "Diagnóstico enviado e lote recalculado.", payload?.LookupUrl);
    }

    /// <summary>
    /// The base URL is normalized by SettingsService before the relative path is appended after a
    /// slash. The token is trimmed so pasted whitespace does not end up in the Authorization
    /// header.
    /// </summary>
    private static HttpRequestMessage CreateRequest(HttpMethod method, AppSettings settings, string relative)
    {
        var baseUrl = SettingsService.NormalizePortalBaseUrl(settings.PortalBaseUrl);
        var request = new HttpRequestMessage(method, baseUrl + "/" + relative);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.PortalApiToken.Trim());
        request.Headers.UserAgent.ParseAdd("Lorvimex-EquipmentTest-WPF/2.4.5");
        return request;
    }

    /// <summary>
    /// Unlike CreateRequest, this checks the base URL after normalization and sends no
    /// Authorization header.
    /// </summary>
    private static HttpRequestMessage CreateAnonymousRequest(HttpMethod method, string portalBaseUrl, string relative)
    {
        var baseUrl = SettingsService.NormalizePortalBaseUrl(portalBaseUrl);
        if (string.IsNullOrWhiteSpace(baseUrl)) throw new InvalidOperationException("Endereço do portal não configurado");
        var request = new HttpRequestMessage(method, baseUrl + "/" + relative);
        request.Headers.UserAgent.ParseAdd("Lorvimex-EquipmentTest-WPF/2.4.5");
        return request;
    }

    /// <summary>
    /// Both checks run before any request is built, so an unconfigured station fails with a
    /// readable message and sends nothing.
    /// </summary>
    private static void EnsureConfigured(AppSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.PortalBaseUrl)) throw new InvalidOperationException("Endereço do portal não configurado");
        if (string.IsNullOrWhiteSpace(settings.PortalApiToken)) throw new InvalidOperationException("Esta estação ainda não foi autorizada pelo painel");
    }

    /// <summary>
    /// Uses the portal's error field when the body is JSON containing one; an empty, non-JSON or
    /// field-less body gives the caller's fallback text.
    /// </summary>
    private static string ReadError(string body, string fallback)
    {
        try { return JsonSerializer.Deserialize<ErrorResponse>(body, JsonOptions)?.Error ?? fallback; }
        catch { return fallback; }
    }

    /// <summary>
    /// The completion time in UTC becomes a 21-digit stamp (14 date-time digits plus 7 fractional),
    /// followed by a dash and the 32-hex-digit session GUID. The same session and completion time
    /// always give the same name, so queuing a record again overwrites its earlier file instead of
    /// adding a second one.
    /// </summary>
    private string OutboxPath(DiagnosticUploadEnvelope envelope)
    {
        var stamp = envelope.Record.CompletedAt.ToUniversalTime().ToString("yyyyMMddHHmmssfffffff");
        return Path.Combine(_outbox, $"{stamp}-{envelope.Record.SessionId:N}.json");
    }

    /// <summary>
    /// Same count as PendingCount; it is called inside the gated sections to report the count right
    /// after a queue or flush.
    /// </summary>
    private int PendingCountUnsafe()
    {
        try { return Directory.EnumerateFiles(_outbox, "*.json").Count(); }
        catch { return 0; }
    }

    /// <summary>
    /// Content is written to a uniquely named temporary file next to the target and then moved over
    /// it, so the target is replaced only after the full text has been written. The finally block
    /// removes the temporary file if the write or move fails or is cancelled.
    /// </summary>
    private static async Task WriteAtomicallyAsync(string path, string content, CancellationToken cancellationToken)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporary, content, cancellationToken);
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private sealed record LotsResponse(bool Ok, List<PortalLot> Lots);
    private sealed record EquipmentCodeResponse(bool Ok, string EquipmentCode);
    private sealed record EquipmentLookupResponse(bool Ok, bool Found, PortalEquipmentMatch? Equipment);
    private sealed record UploadResponse(bool Ok, bool Duplicate, string? LookupUrl);
    private sealed record LoginResponse(bool Ok, PortalUser User);
    private sealed record ErrorResponse(string Error);
    private sealed record StationRequestResponse(bool Ok, int RequestId, string RequestCode, string Status, string ExpiresAt);
    private sealed record StationStatusResponse(bool Ok, string RequestCode, string Status, bool Authorized, string? Token, string? Message, string ExpiresAt);
    /// <summary>
    /// Flat upload body the diagnostics endpoint receives: every record field in order plus the
    /// recovery batch id as the last property.
    /// </summary>
    private sealed record DiagnosticPayload(
        Guid SessionId,
        string EquipmentId,
        string SerialNumber,
        string Manufacturer,
        string Model,
        string EquipmentType,
        string Processor,
        string? ProcessorFrequency,
        string Memory,
        string? MemoryFrequency,
        string Storage,
        string? Gpu,
        string? ProcessorOrigin,
        string? MemoryOrigin,
        string? StorageOrigin,
        int? TotalMemoryDevices,
        int? UpgradeableMemorySlots,
        int? UsedUpgradeableMemorySlots,
        int SolderedMemoryModules,
        string? EmbeddedOemOperatingSystem,
        int? BatteryHealthPercent,
        int? BatteryCycleCount,
        int? BatteryDesignCapacityMWh,
        int? BatteryFullChargeCapacityMWh,
        int? BatteryRuntimeMinutes,
        string? BatteryTestProfile,
        DateTime? BatteryTestedAt,
        int? TechnicianUserId,
        string? Technician,
        DateTime? StartedAt,
        DateTime CompletedAt,
        int? DurationSeconds,
        string OverallResult,
        IReadOnlyList<DiagnosticTestRecord> Tests,
        IReadOnlyList<ComponentAssessmentRecord> Components,
        int? RecoveryBatchId)
    {
        /// <summary>
        /// Copies the record field by field; null Components becomes an empty list so the payload
        /// always carries an array.
        /// </summary>
        public DiagnosticPayload(DiagnosticRecord record, int? recoveryBatchId) : this(
            record.SessionId,
            record.EquipmentId,
            record.SerialNumber,
            record.Manufacturer,
            record.Model,
            record.EquipmentType,
            record.Processor,
            record.ProcessorFrequency,
            record.Memory,
            record.MemoryFrequency,
            record.Storage,
            record.Gpu,
            record.ProcessorOrigin,
            record.MemoryOrigin,
            record.StorageOrigin,
            record.TotalMemoryDevices,
            record.UpgradeableMemorySlots,
            record.UsedUpgradeableMemorySlots,
            record.SolderedMemoryModules,
            record.EmbeddedOemOperatingSystem,
            record.BatteryHealthPercent,
            record.BatteryCycleCount,
            record.BatteryDesignCapacityMWh,
            record.BatteryFullChargeCapacityMWh,
            record.BatteryRuntimeMinutes,
            record.BatteryTestProfile,
            record.BatteryTestedAt,
            record.TechnicianUserId,
            record.Technician,
            record.StartedAt,
            record.CompletedAt,
            record.DurationSeconds,
            record.OverallResult,
            record.Tests,
            record.Components ?? [],
            recoveryBatchId)
        {
        }
    }
}
