/*
 * Tests the portal integration service against an in-memory HTTP handler that records every
 * request and replies with a scripted status and JSON body chosen by request path. Each test
 * builds the service over that handler and a fresh temporary folder, which holds the cached lots
 * and an outbox subfolder of unsent diagnostics, so no test sees another's files. The tests check
 * the paths, bodies and authorization parameter sent, how portal refusals become exceptions, and
 * how failed or token-less uploads are queued and later flushed.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Lorvimex.EquipmentTest.Models;
using Lorvimex.EquipmentTest.Services;

namespace Lorvimex.Tests;

/// <summary>Answers as the portal does and records what it was sent.</summary>
internal sealed class FakePortal : HttpMessageHandler
{
    /// <summary>
    /// Entries are kept in arrival order with the path including its query string, the body text
    /// and the Authorization header's parameter (null when there is no header); tests index into it
    /// to check which call came when.
    /// </summary>
    public List<(HttpMethod Method, string Path, string Body, string? Token)> Requests { get; } = [];
    /// <summary>
    /// The function receives the absolute path without the query, so a reply can branch on the
    /// endpoint name; by default every request gets 404 with an empty object.
    /// </summary>
    public Func<string, (HttpStatusCode Status, string Json)> Answer { get; set; } = _ => (HttpStatusCode.NotFound, "{}");

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A request without content is recorded with an empty body rather than null, so assertions
        // on Body need no null check.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Add((request.Method, request.RequestUri!.PathAndQuery, body, request.Headers.Authorization?.Parameter));
        // Answer is read at send time, so a test can swap it between calls and only later requests
        // see the new reply.
        var (status, json) = Answer(request.RequestUri.AbsolutePath);
        return new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
    }
}

/// <summary>
/// Creates a uniquely named directory under the system temp folder and deletes it recursively on
/// dispose, so each test's cache and outbox start empty.
/// </summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("lorvimex-tests-").FullName;
    public void Dispose() => Directory.Delete(Path, true);
}

internal static class Samples
{
    /// <summary>
    /// A test can pass an empty token to exercise the path where nothing may be sent.
    /// </summary>
    public static AppSettings Settings(string token = "station-token") => new() { PortalBaseUrl = "https://portal.lorvimex.test", PortalApiToken = token };

    /// <summary>
    /// Builds a complete record with a new Guid on each call; only the serial and completion time
    /// vary, completion defaulting to now with the start thirty minutes earlier.
    /// </summary>
    public static DiagnosticRecord Record(string serial = "PF3K9X21", DateTime? completedAt = null) => new(
        Guid.NewGuid(), "EQ-04281", serial, "Lenovo", "ThinkPad E14 Gen 4", "Notebook",
        "Intel Core i5-1235U", "1.30 GHz", "16 GB DDR4", "3200 MHz", "SSD NVMe 512 GB", "Intel Iris Xe",
        "Original", "Original", "Original", 2, 1, 1, 1, null, 91, 120, 45000, 41000, 135, "office", null,
        7, "Marina Costa", DateTime.Now.AddMinutes(-30), completedAt ?? DateTime.Now, 1800, "Aprovado",
        [new DiagnosticTestRecord("keyboard", "Teclado", "Aprovado", "Todas as teclas")]);
}

public class PortalIntegrationServiceTests
{
    [Fact]
    public async Task SignInReturnsThePortalUserAndSurfacesTheRefusal()
    {
        using var folder = new TempFolder();
        var portal = new FakePortal { Answer = _ => (HttpStatusCode.OK, """{"ok":true,"user":{"id":7,"username":"marina","fullName":"Marina Costa","role":"tecnico"}}""") };
        var service = new PortalIntegrationService(portal, folder.Path);

        var user = await service.AuthenticateAsync(Samples.Settings(), "marina", "segredo");

        Assert.Equal(new PortalUser(7, "marina", "Marina Costa", "tecnico"), user);
        // Single() also proves that exactly one request was sent.
        Assert.Equal("/api/v1/login.php", portal.Requests.Single().Path);
        // Matched as text with a space after the colon, so this depends on how the service formats
        // its JSON.
        Assert.Contains("\"username\": \"marina\"", portal.Requests.Single().Body);
        // The station token from settings is expected as the Authorization parameter even on the
        // login call.
        Assert.Equal("station-token", portal.Requests.Single().Token);

        // The error field of a 401 reply must become the exception message unchanged.
        portal.Answer = _ => (HttpStatusCode.Unauthorized, """{"error":"Usuário ou senha inválidos."}""");
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => service.AuthenticateAsync(Samples.Settings(), "marina", "errada"));
        Assert.Equal("Usuário ou senha inválidos.", refused.Message);
    }

    [Fact]
    public async Task LotsAreReturnedAndKeptForWhenThePortalIsGone()
    {
        using var folder = new TempFolder();
        var portal = new FakePortal
        {
            Answer = _ => (HttpStatusCode.OK, """{"ok":true,"lots":[{"id":3,"batchName":"LOTE JULHO","supplier":"Fornecedor A","purchaseReference":"PC-1","receivedDate":"2026-07-01","category":"Notebook","manufacturer":"Lenovo","model":"E14","lotStatus":"aberto","totalUnits":40,"registeredUnits":12}]}""")
        };

        var lots = await new PortalIntegrationService(portal, folder.Path).GetLotsAsync(Samples.Settings());

        Assert.Equal("LOTE JULHO", Assert.Single(lots).BatchName);
        // A second service over a handler that answers 404 to everything but shares the folder
        // must return the same lots, which shows the first call stored them on disk.
        var offline = new PortalIntegrationService(new FakePortal(), folder.Path);
        Assert.Equal(lots, offline.GetCachedLots());
    }

    [Fact]
    public async Task EquipmentIdIsGeneratedAndSerialIsLookedUp()
    {
        using var folder = new TempFolder();
        var portal = new FakePortal
        {
            Answer = path => path.EndsWith("equipment-code.php")
                ? (HttpStatusCode.OK, """{"ok":true,"equipmentCode":"EQ-04282"}""")
                : (HttpStatusCode.OK, """{"ok":true,"found":true,"equipment":{"equipmentCode":"EQ-00917","manufacturer":"Dell","model":"Latitude 5420","status":"em_teste","productionStatus":"triagem","batteryRuntimeMinutes":95,"batteryTestProfile":"office"}}""")
        };
        var service = new PortalIntegrationService(portal, folder.Path);

        Assert.Equal("EQ-04282", await service.GenerateEquipmentCodeAsync(Samples.Settings()));
        // The serial is passed with surrounding spaces; the second recorded request shows it
        // trimmed before it goes into the query string.
        var match = await service.LookupEquipmentBySerialAsync(Samples.Settings(), " CN0X1 ");
        Assert.Equal("EQ-00917", match!.EquipmentCode);
        Assert.Equal(95, match.BatteryRuntimeMinutes);
        // Index 1 because the code request was sent first.
        Assert.Equal("/api/v1/equipment-lookup.php?serial=CN0X1", portal.Requests[1].Path);

        portal.Answer = _ => (HttpStatusCode.OK, """{"ok":true,"found":false,"equipment":null}""");
        // A found:false reply maps to null rather than an exception.
        Assert.Null(await service.LookupEquipmentBySerialAsync(Samples.Settings(), "DESCONHECIDO"));

        // The placeholder serial must return null without any HTTP call, proven by the unchanged
        // request count.
        int sent = portal.Requests.Count;
        Assert.Null(await service.LookupEquipmentBySerialAsync(Samples.Settings(), "Não informado"));
        Assert.Equal(sent, portal.Requests.Count);
    }

    [Fact]
    public async Task StationAuthorizationCarriesRequestIdAndSecretAndReturnsTheToken()
    {
        using var folder = new TempFolder();
        var portal = new FakePortal
        {
            Answer = path => path.EndsWith("station-request.php")
                ? (HttpStatusCode.OK, """{"ok":true,"requestId":12,"requestCode":"K7Q-2MX","status":"pending","expiresAt":"2026-12-10 15:00:00"}""")
                : (HttpStatusCode.OK, """{"ok":true,"requestCode":"K7Q-2MX","status":"approved","authorized":true,"token":"new-token","message":null,"expiresAt":"2026-12-10 15:00:00"}""")
        };
        var service = new PortalIntegrationService(portal, folder.Path);

        // The base URL has a trailing slash here and none on the next call; both forms must be
        // accepted.
        var request = await service.RequestStationAuthorizationAsync("https://portal.lorvimex.test/", "BANCADA-01");
        var status = await service.GetStationAuthorizationStatusAsync("https://portal.lorvimex.test", request);

        Assert.Equal("K7Q-2MX", request.RequestCode);
        Assert.True(status.Authorized);
        Assert.Equal("new-token", status.Token);
        // The status poll must echo the request id from the first reply and the same secret the
        // service sent with the first request, which is 64 characters long.
        using var sent = JsonDocument.Parse(portal.Requests[0].Body);
        using var asked = JsonDocument.Parse(portal.Requests[1].Body);
        Assert.Equal(12, asked.RootElement.GetProperty("requestId").GetInt32());
        Assert.Equal(sent.RootElement.GetProperty("secret").GetString(), asked.RootElement.GetProperty("secret").GetString());
        Assert.Equal(64, asked.RootElement.GetProperty("secret").GetString()!.Length);
    }

    [Fact]
    public async Task StationAuthorizationNeedsAPortalAddress()
    {
        using var folder = new TempFolder();
        var portal = new FakePortal();
        // A plain http address is rejected with the not-configured message before any request is
        // made.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new PortalIntegrationService(portal, folder.Path).RequestStationAuthorizationAsync("http://portal.lorvimex.test", "BANCADA-01"));
        Assert.Equal("Endereço do portal não configurado", error.Message);
        Assert.Empty(portal.Requests);
    }

    [Fact]
    public async Task DiagnosticIsSentWithItsLotAndLeavesNoOutboxFile()
    {
        using var folder = new TempFolder();
        var portal = new FakePortal { Answer = _ => (HttpStatusCode.OK, """{"ok":true,"duplicate":false,"lookupUrl":"https://portal.lorvimex.test/?page=equipamento&code=EQ-04281"}""") };
        var service = new PortalIntegrationService(portal, folder.Path);

        // The 3 is the lot id, expected in the payload as recoveryBatchId.
        var result = await service.SubmitOrQueueAsync(Samples.Record(), 3, Samples.Settings());

        Assert.True(result.Uploaded);
        Assert.Equal("https://portal.lorvimex.test/?page=equipamento&code=EQ-04281", result.LookupUrl);
        using var payload = JsonDocument.Parse(portal.Requests.Single().Body);
        Assert.Equal(3, payload.RootElement.GetProperty("recoveryBatchId").GetInt32());
        Assert.Equal("EQ-04281", payload.RootElement.GetProperty("equipmentId").GetString());
        Assert.Equal(0, service.PendingCount());
    }

    [Fact]
    public async Task FailedUploadIsQueuedAndFlushedLater()
    {
        using var folder = new TempFolder();
        // Every request fails with 500, so the upload cannot succeed and must be queued.
        var portal = new FakePortal { Answer = _ => (HttpStatusCode.InternalServerError, """{"error":"Banco indisponível"}""") };
        var service = new PortalIntegrationService(portal, folder.Path);

        var result = await service.SubmitOrQueueAsync(Samples.Record(), null, Samples.Settings());

        Assert.False(result.Uploaded);
        Assert.True(result.Queued);
        Assert.Equal(1, service.PendingCount());

        // An unparseable file dropped into the outbox must not stop the flush; it is renamed with
        // an .invalid suffix and counted neither as sent nor as pending.
        File.WriteAllText(Path.Combine(folder.Path, "outbox", "broken.json"), "{ not json");
        portal.Answer = _ => (HttpStatusCode.OK, """{"ok":true,"duplicate":false,"lookupUrl":null}""");
        var flush = await service.FlushOutboxAsync(Samples.Settings());

        Assert.Equal(1, flush.Sent);
        Assert.Equal(0, flush.Pending);
        Assert.True(flush.Connected);
        Assert.True(File.Exists(Path.Combine(folder.Path, "outbox", "broken.json.invalid")));
        // Two posts reach the diagnostics endpoint, the failed first attempt and the successful
        // flush; the broken file is never sent.
        Assert.Equal(2, portal.Requests.Count(r => r.Path == "/api/v1/diagnostics.php"));
    }

    [Fact]
    public async Task WithoutATokenNothingIsSent()
    {
        using var folder = new TempFolder();
        var portal = new FakePortal();
        var service = new PortalIntegrationService(portal, folder.Path);

        // With an empty token the record is queued without contacting the portal, and the flush
        // reports not connected with the item still pending.
        var result = await service.SubmitOrQueueAsync(Samples.Record(), null, Samples.Settings(token: ""));
        var flush = await service.FlushOutboxAsync(Samples.Settings(token: ""));

        Assert.True(result.Queued);
        Assert.False(flush.Connected);
        Assert.Equal(1, flush.Pending);
        Assert.Empty(portal.Requests);
    }
}
