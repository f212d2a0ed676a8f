/*
 * Tests three parts of the print agent: probing a network printer over TCP, normalising the portal
 * address kept in settings, and rotating the agent log under concurrent writes. The probe tests
 * use a loopback listener that plays the printer, and for the refused case take a free port by
 * binding to port 0 and then stopping the listener. The log test points the per-user data folder
 * at a temporary directory and restores the variable afterwards.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Lorvimex.PrintAgent;

namespace Lorvimex.Tests;

public class NetworkPrinterProbeTests
{
    [Fact]
    public async Task IpAddressIsAskedForItsModelOverTcp()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the OS choose a free port, which is read back from the bound endpoint.
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The fake printer reads one request, checks it starts with ~HI and replies with a framed,
        // comma-separated identity string; the probe must take the first field as the model.
        var printer = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var buffer = new byte[64];
            int read = await stream.ReadAsync(buffer);
            Assert.StartsWith("~HI", Encoding.ASCII.GetString(buffer, 0, read));
            await stream.WriteAsync(Encoding.ASCII.GetBytes("\x02ZD421-203dpi,V84.20.18Z,8,8192KB\x03"));
        });

        var connection = await NetworkPrinterProbe.ProbeAsync($"127.0.0.1:{port}", "Zebra ZD421 · EPL direto");
        // Awaiting the fake printer surfaces its assertion failures, which would otherwise stay
        // inside the task.
        await printer;

        Assert.True(connection.DirectTcp);
        Assert.Equal("ZD421-203dpi", connection.Model);
        Assert.Equal($"tcp://127.0.0.1:{port}", connection.Endpoint);
    }

    [Fact]
    public async Task RefusedPortThrows()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Stopping the listener leaves a known port that refuses connections.
        listener.Stop();

        await Assert.ThrowsAsync<InvalidOperationException>(() => NetworkPrinterProbe.ProbeAsync($"127.0.0.1:{port}", "Elgin"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("impressora-caixa")]
    [InlineData("127.0.0.1:porta")]
    public async Task MalformedAddressThrows(string address)
    {
        // Empty, port-less and non-numeric-port addresses must all throw the same exception type.
        await Assert.ThrowsAsync<InvalidOperationException>(() => NetworkPrinterProbe.ProbeAsync(address, "Elgin"));
    }
}

public class SettingsStoreTests
{
    [Fact]
    public void HttpsPortalIsKeptWithoutTrailingSlash()
    {
        // Surrounding spaces and the trailing slash are removed from an https address.
        Assert.Equal("https://portal.lorvimex.test", SettingsStore.NormalizePortal(" https://portal.lorvimex.test/ "));
    }

    [Theory]
    [InlineData("http://portal.lorvimex.test")]
    [InlineData("https://localhost")]
    [InlineData("https://127.0.0.1")]
    public void InsecureOrLoopbackPortalFallsBackToDefault(string value)
    {
        // Plain http and loopback hosts are all replaced by the same default address.
        Assert.Equal("https://label-portal.example", SettingsStore.NormalizePortal(value));
    }
}

public class AgentLogTests
{
    [Fact]
    public void EntriesWrittenAtOnceWhenTheLogIsFullAreAllKept()
    {
        // The log lives under LocalApplicationData, which XDG_DATA_HOME points at a temp folder on Linux, where the tests run.
        using var folder = new TempFolder();
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder.Path);
        try
        {
            Directory.CreateDirectory(AgentLog.FolderPath);
            // Ten rounds give the race repeated chances to lose an entry.
            for (int round = 0; round < 10; round++)
            {
                // Each round refills the log just past 2 MiB so the writers find it full and a
                // rotation happens.
                File.WriteAllText(Path.Combine(AgentLog.FolderPath, "agent.log"), new string('x', 2 * 1024 * 1024 + 1));
                // A barrier of eight releases every writer at once, so they race on the rotation.
                using var start = new Barrier(8);
                var writers = Enumerable.Range(0, 8).Select(i => new Thread(() => { start.SignalAndWait(); AgentLog.Write($"entrada {round}-{i}"); })).ToList();
                writers.ForEach(x => x.Start());
                writers.ForEach(x => x.Join());

                // An entry may land in either file after rotation, so both are searched together.
                var text = File.ReadAllText(Path.Combine(AgentLog.FolderPath, "agent.log")) + File.ReadAllText(Path.Combine(AgentLog.FolderPath, "agent.previous.log"));
                for (int i = 0; i < 8; i++) Assert.Contains($"entrada {round}-{i}", text);
            }
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous); }
    }
}
