using System.Net.NetworkInformation;
using Lorvimex.EquipmentTest.Models;
using Lorvimex.EquipmentTest.Services;

namespace Lorvimex.Tests;

public class SettingsServiceTests
{
    [Fact]
    public void SettingsAreSavedAndLoadedThroughTheirFile()
    {
        using var folder = new TempFolder();
        var settings = new AppSettings { PortalBaseUrl = "https://portal.lorvimex.test", DefaultPrinterName = "Elgin L42 PRO", SelectedRecoveryBatchId = 3, LabelCopies = 2 };

        new SettingsService(folder.Path).Save(settings);
        var loaded = new SettingsService(folder.Path).Load();

        Assert.Equal("https://portal.lorvimex.test", loaded.PortalBaseUrl);
        Assert.Equal("Elgin L42 PRO", loaded.DefaultPrinterName);
        Assert.Equal(3, loaded.SelectedRecoveryBatchId);
        Assert.Equal(2, loaded.LabelCopies);
        var json = File.ReadAllText(Path.Combine(folder.Path, "settings.json"));
        Assert.Contains("\"DefaultPrinterName\"", json);
        Assert.Contains("\"ProtectedPortalApiToken\": \"\"", json);
        Assert.DoesNotContain("\"PortalApiToken\"", json);
    }

    [Fact]
    public void PortalAddressIsKeptOnlyWhenHttps()
    {
        Assert.Equal("https://portal.lorvimex.test", SettingsService.NormalizePortalBaseUrl(" https://portal.lorvimex.test/ "));
        Assert.Equal("", SettingsService.NormalizePortalBaseUrl("http://portal.lorvimex.test"));
        Assert.Equal("", SettingsService.NormalizePortalBaseUrl("https://localhost"));
        Assert.Equal("", SettingsService.NormalizePortalBaseUrl(""));
    }
}

public class HistoryServiceTests
{
    [Fact]
    public void NewestRecordOfASerialIsFound()
    {
        using var folder = new TempFolder();
        var history = new HistoryService(folder.Path);
        history.Save(Samples.Record("PF3K9X21", new DateTime(2026, 11, 2, 9, 0, 0)) with { OverallResult = "Reprovado" });
        history.Save(Samples.Record("PF3K9X21", new DateTime(2026, 12, 1, 9, 0, 0)));
        history.Save(Samples.Record("CN0MNT001", new DateTime(2026, 12, 5, 9, 0, 0)));

        var latest = new HistoryService(folder.Path).FindLatestBySerial("PF3K9X21");

        Assert.Equal(new DateTime(2026, 12, 1, 9, 0, 0), latest!.CompletedAt);
        Assert.Equal("Aprovado", latest.OverallResult);
        Assert.Null(history.FindLatestBySerial("DESCONHECIDO"));
    }
}

public class ReportServiceTests
{
    private static readonly EquipmentProfile Notebook = new(EquipmentKind.Notebook, "Notebook", "▱", "Portátil");

    private static TestItem Test(string id, string name, TestStatus status) => new() { Id = id, Name = name, Status = status, Detail = "detalhe de " + name };

    [Fact]
    public void ReportListsEachTestAndNamesPendingIssues()
    {
        var tests = new[] { Test("keyboard", "Teclado", TestStatus.Passed), Test("usb", "Portas USB", TestStatus.Failed), Test("webcam", "Webcam", TestStatus.Skipped) };

        var text = ReportService.BuildText("EQ-04281", "Marina Costa", Notebook, new HardwareSnapshot(), tests);

        Assert.Contains("[APROVADO    ] Teclado — detalhe de Teclado", text);
        Assert.Contains("[REPROVADO   ] Portas USB — detalhe de Portas USB", text);
        Assert.Contains("[IGNORADO    ] Webcam", text);
        Assert.EndsWith("Parecer: EQUIPAMENTO COM PENDÊNCIAS" + Environment.NewLine, text);
    }

    [Fact]
    public void ReportWithoutFailuresApprovesTheEquipment()
    {
        var text = ReportService.BuildText("EQ-04281", "", Notebook, new HardwareSnapshot(), [Test("keyboard", "Teclado", TestStatus.PassedWithNotes)]);

        Assert.Contains("[APROVADO COM RESSALVAS] Teclado", text);
        Assert.EndsWith("Parecer: EQUIPAMENTO APROVADO NOS TESTES EXECUTADOS" + Environment.NewLine, text);
    }
}

public class TestItemTests
{
    [Fact]
    public void TimingFollowsTheStatus()
    {
        var test = new TestItem { Id = "keyboard", Name = "Teclado" };
        var changed = new List<string?>();
        test.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        test.Status = TestStatus.Running;
        var started = test.StartedAt;
        test.Status = TestStatus.Failed;

        Assert.NotNull(started);
        Assert.Equal(started, test.StartedAt);
        Assert.NotNull(test.CompletedAt);
        Assert.Contains(nameof(TestItem.StatusLabel), changed);
        test.Status = TestStatus.Pending;
        Assert.Null(test.StartedAt);
        Assert.Null(test.CompletedAt);
    }
}

public class HardwareNamingTests
{
    [Fact]
    public void FriendlySkuNameIsPreferredOverABareModelCode()
    {
        Assert.Equal("ThinkPad E14 Gen 2", HardwareDiagnosticService.ResolveCommercialModel("20TA0053BR", "", "", "LENOVO_MT_20TA_BU_Think_FM_ThinkPad_E14_Gen_2"));
        Assert.Equal("20TA0053BR", HardwareDiagnosticService.ResolveCommercialModel("20TA0053BR", "", "", ""));
        Assert.Equal("Não informado", HardwareDiagnosticService.ResolveCommercialModel("", "", "", ""));
    }
}

public class DeviceMonitoringServiceTests
{
    [Fact]
    public void NetworkStageListsNoLoopbackAndConnectedMeansAnIpv4()
    {
        var loopback = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback).Select(n => n.Id).ToList();

        var adapters = DeviceMonitoringService.GetNetworkAdapters();

        Assert.DoesNotContain(adapters, a => loopback.Contains(a.Id));
        Assert.All(adapters.Where(a => a.Connected), a => Assert.NotEqual("", a.IpAddress));
    }
}
