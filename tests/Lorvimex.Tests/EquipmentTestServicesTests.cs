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

        // Two separate service instances are used, so the loaded values can only come from the
        // file, not from state held in memory.
        new SettingsService(folder.Path).Save(settings);
        var loaded = new SettingsService(folder.Path).Load();

        Assert.Equal("https://portal.lorvimex.test", loaded.PortalBaseUrl);
        Assert.Equal("Elgin L42 PRO", loaded.DefaultPrinterName);
        Assert.Equal(3, loaded.SelectedRecoveryBatchId);
        Assert.Equal(2, loaded.LabelCopies);
        var json = File.ReadAllText(Path.Combine(folder.Path, "settings.json"));
        Assert.Contains("\"DefaultPrinterName\"", json);
        // The token is written only in its protected form, which stays empty when no token was
        // set. The plain PortalApiToken property must never reach the file.
        Assert.Contains("\"ProtectedPortalApiToken\": \"\"", json);
        Assert.DoesNotContain("\"PortalApiToken\"", json);
    }

    [Fact]
    public void PortalAddressIsKeptOnlyWhenHttps()
    {
        // Input is trimmed and the trailing slash dropped. Plain http, a loopback host and empty
        // input all come back as "".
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
        // The older record is marked as failed, so the "Aprovado" check below proves that the
        // newest record wins, not the first one saved. The later CN0MNT001 record must not count
        // because its serial differs.
        history.Save(Samples.Record("PF3K9X21", new DateTime(2026, 11, 2, 9, 0, 0)) with { OverallResult = "Reprovado" });
        history.Save(Samples.Record("PF3K9X21", new DateTime(2026, 12, 1, 9, 0, 0)));
        history.Save(Samples.Record("CN0MNT001", new DateTime(2026, 12, 5, 9, 0, 0)));

        // A fresh instance here forces the lookup to read what was saved to disk.
        var latest = new HistoryService(folder.Path).FindLatestBySerial("PF3K9X21");

        Assert.Equal(new DateTime(2026, 12, 1, 9, 0, 0), latest!.CompletedAt);
        Assert.Equal("Aprovado", latest.OverallResult);
        // An unknown serial yields null rather than an exception.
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
        // StatusLabel is derived from Status, so changing Status must also raise a notification
        // for it.
        test.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        test.Status = TestStatus.Running;
        var started = test.StartedAt;
        // Moving from Running to a finished status keeps StartedAt and sets CompletedAt.
        test.Status = TestStatus.Failed;

        Assert.NotNull(started);
        Assert.Equal(started, test.StartedAt);
        Assert.NotNull(test.CompletedAt);
        Assert.Contains(nameof(TestItem.StatusLabel), changed);
        // Going back to Pending clears both timestamps.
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
        // A model code alone loses to a usable SKU string. The code is used only when nothing
        // better is given, and "Não informado" only when every input is empty.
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
        // This runs against the machine's real adapters. With only loopback present, the adapter
        // list may be empty and Assert.All passes trivially.
        var loopback = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback).Select(n => n.Id).ToList();

        var adapters = DeviceMonitoringService.GetNetworkAdapters();

        Assert.DoesNotContain(adapters, a => loopback.Contains(a.Id));
        Assert.All(adapters.Where(a => a.Connected), a => Assert.NotEqual("", a.IpAddress));
    }
}

public class PowerButtonGuardTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)] // the AC change went through, then the DC change failed
    public void OriginalActionIsRestoredFromLocalizedPowercfg(bool dcChangeFails)
    {
        // powercfg.exe found on PATH: a script that prints the Portuguese query and records every call.
        using var folder = new TempFolder();
        var log = Path.Combine(folder.Path, "calls.log");
        File.WriteAllText(Path.Combine(folder.Path, "query.txt"), """
            GUID do Esquema de Energia: 381b4222-f694-41f0-9685-ff5bb260df2e  (Equilibrado)
              GUID do Subgrupo: 4f971e89-eebd-4455-a8de-9e59040e7347  (Botões de energia e tampa)
                GUID da Configuração de Energia: 7648efa3-dd9c-4e3e-b566-50f929386280  (Ação do botão de energia)
                  Índice de Configuração Possível: 000
                  Nome Amigável de Configuração Possível: Nada a fazer
                  Índice de Configuração Possível: 003
                  Nome Amigável de Configuração Possível: Desligar
                Índice de Configuração de Energia CA Atual: 0x00000003
                Índice de Configuração de Energia CC Atual: 0x00000001
            """);
        var script = Path.Combine(folder.Path, "powercfg.exe");
        // The stub logs every argument list and prints the query on /QUERY. In the failing case it
        // exits 1 only when the DC change writes 0 ($5 is the value), so the DC restore to 1 still
        // succeeds.
        File.WriteAllText(script, $"#!/bin/sh\necho \"$*\" >> '{log}'\n[ \"$1\" = /QUERY ] && cat '{folder.Path}/query.txt'\n{(dcChangeFails ? "[ \"$1\" = /SETDCVALUEINDEX ] && [ \"$5\" = 0 ] && exit 1\n" : "")}exit 0\n");
        // On Unix the stub needs the execute bit, or starting the process fails.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // The folder is prepended so the stub shadows any real powercfg. PATH is process-wide, so
        // it is put back in finally.
        Environment.SetEnvironmentVariable("PATH", folder.Path + Path.PathSeparator + path);
        try
        {
            // When the DC change fails the guard reports inactive, but disposing it must still
            // undo the AC change that went through.
            using (var guard = PowerButtonGuard.TryActivate()) Assert.Equal(!dcChangeFails, guard.Active);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }

        var calls = File.ReadAllLines(log);
        // The guard first sets the action to index 0.
        Assert.Contains(calls, c => c.StartsWith("/SETACVALUEINDEX") && c.EndsWith(" 0"));
        // The last three calls are the restore. AC 3 and DC 1 come from the hex current indexes
        // 0x00000003 and 0x00000001 in the Portuguese output, and the scheme is then reactivated.
        Assert.Equal("/SETACVALUEINDEX SCHEME_CURRENT 4f971e89-eebd-4455-a8de-9e59040e7347 7648efa3-dd9c-4e3e-b566-50f929386280 3", calls[^3]);
        Assert.Equal("/SETDCVALUEINDEX SCHEME_CURRENT 4f971e89-eebd-4455-a8de-9e59040e7347 7648efa3-dd9c-4e3e-b566-50f929386280 1", calls[^2]);
        Assert.Equal("/SETACTIVE SCHEME_CURRENT", calls[^1]);
    }
}
