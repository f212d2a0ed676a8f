/*
 * Watches USB devices through WMI and Ethernet/Wi-Fi adapters through .NET network APIs,
 * publishing full snapshots through events. Start subscribes to network change notifications,
 * records the current USB device IDs as a baseline, and starts a WMI watcher. Every device-change
 * event from that watcher runs CheckUsb, which rereads the USB list and compares it with the
 * baseline under _gate. It then replaces the baseline and raises UsbChanged once per new device,
 * or once with null when devices only left. GetNetworkAdapters builds a fresh list on each call,
 * and Dispose undoes Start so it can be called again.
 */
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Lorvimex.EquipmentTest.Services;

/// <summary>
/// Working is true only when ErrorCode, the Configuration Manager error code, is 0. LocationPath is
/// empty in baseline reads.
/// </summary>
public sealed record UsbDeviceState(string Id, string Name, string LocationPath, bool Working, uint ErrorCode);

public sealed record NetworkAdapterState(
    string Id,
    string Name,
    bool IsWifi,
    bool Connected,
    string IpAddress,
    long SpeedMbps,
    string Status);

/// <summary>
/// Acompanha as portas USB (dispositivos PnP do Windows, com o caminho físico da porta) e os adaptadores de rede.
/// Os eventos chegam em threads de segundo plano.
/// </summary>
public sealed class DeviceMonitoringService : IDisposable
{
    /// <summary>
    /// Guards _knownUsb, which is read and replaced from WMI callback threads and from
    /// ResetUsbBaseline.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Baseline of PNP device IDs, compared case-insensitively.
    /// </summary>
    private HashSet<string> _knownUsb = new(StringComparer.OrdinalIgnoreCase);
    private ManagementEventWatcher? _usbWatcher;
    private bool _started;

    public event Action<IReadOnlyList<UsbDeviceState>, UsbDeviceState?>? UsbChanged;
    public event Action<IReadOnlyList<NetworkAdapterState>>? NetworkChanged;

    public void Start()
    {
        // Repeated Start calls do nothing until Dispose clears the flag.
        if (_started) return;
        _started = true;
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        // The baseline is taken before the watcher starts, so the first change is compared with
        // the devices present now.
        ResetUsbBaseline();
        try
        {
            _usbWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent"));
            _usbWatcher.EventArrived += (_, _) => CheckUsb();
            _usbWatcher.Start();
        }
        catch
        {
            // If the WMI watcher can't be set up, USB changes go untracked while network events
            // still fire.
            _usbWatcher?.Dispose();
            _usbWatcher = null;
        }
    }

    public void ResetUsbBaseline()
    {
        lock (_gate)
        {
            // Baseline reads skip location lookups because only IDs are needed. If the read fails
            // the baseline is emptied, so the next CheckUsb reports every present device as
            // arrived.
            try { _knownUsb = ReadUsbDevices(false).Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase); }
            catch { _knownUsb.Clear(); }
        }
    }

    public static IReadOnlyList<NetworkAdapterState> GetNetworkAdapters()
    {
        var physical = PhysicalAdapterIds();
        var result = new List<NetworkAdapterState>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            var isWifi = nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
            // Only Wi-Fi and the Ethernet types pass; loopback, tunnel and other kinds are
            // skipped.
            var isEthernet = nic.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx;
            if (!isWifi && !isEthernet) continue;
            // When the physical set is available, adapters whose Id is not among its GUIDs are
            // dropped. A null set means no such filtering.
            if (physical is not null && !physical.Contains(nic.Id)) continue;
            var ip = "";
            try
            {
                ip = nic.GetIPProperties().UnicastAddresses
                    .Select(x => x.Address)
                    .FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(x) && !x.Equals(IPAddress.Any) && !x.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                    ?.ToString() ?? "";
            }
            catch { }
            long speed = 0;
            // Speed is in bits per second, and integer division gives Mbps (1_000_000_000 → 1000).
            // Negative values become 0.
            try { speed = Math.Max(0, nic.Speed / 1_000_000); } catch { }
            var up = nic.OperationalStatus == OperationalStatus.Up;
            // An adapter counts as connected only when it is up and has a usable IPv4 address. An
            // adapter that is up without one gets the "no valid IPv4" status.
            var connected = up && ip != "";
            var status = connected ? "Conectado" : nic.OperationalStatus switch
            {
                OperationalStatus.Up => "Ativo sem IPv4 válido",
                OperationalStatus.Down or OperationalStatus.LowerLayerDown => "Sem cabo ou rede",
                OperationalStatus.Dormant => "Inativo",
                OperationalStatus.NotPresent => "Dispositivo ausente",
                OperationalStatus.Testing => "Em teste",
                _ => "Estado desconhecido"
            };
            // Prefers the hardware description over the connection name.
            var name = string.IsNullOrWhiteSpace(nic.Description) ? nic.Name : nic.Description;
            result.Add(new NetworkAdapterState(nic.Id, name, isWifi, connected, ip, speed, status));
        }
        return result;
    }

    public void Dispose()
    {
        // NetworkChange events are static, so unsubscribing detaches this instance from them.
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        try { _usbWatcher?.Stop(); } catch { }
        _usbWatcher?.Dispose();
        _usbWatcher = null;
        _started = false;
    }

    /// <summary>
    /// Both network events rebuild the whole adapter list rather than passing the change itself.
    /// </summary>
    private void OnNetworkAddressChanged(object? sender, EventArgs e) => NetworkChanged?.Invoke(GetNetworkAdapters());

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) => NetworkChanged?.Invoke(GetNetworkAdapters());

    private void CheckUsb()
    {
        List<UsbDeviceState> devices;
        List<UsbDeviceState> arrived;
        lock (_gate)
        {
            // A failed read returns quietly and leaves the baseline as it was.
            try { devices = ReadUsbDevices(); }
            catch { return; }
            arrived = devices.Where(x => !_knownUsb.Contains(x.Id)).ToList();
            // Counts baseline IDs missing from the current list.
            var removed = _knownUsb.Count(id => devices.All(x => !x.Id.Equals(id, StringComparison.OrdinalIgnoreCase)));
            // The baseline is replaced before events fire, so a later check compares against this
            // snapshot.
            _knownUsb = devices.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (arrived.Count == 0 && removed == 0) return;
        }
        // Events are raised outside the lock. Example: baseline {A, B} with current {B, C} raises
        // one event carrying C, while current {B} alone raises one event with null.
        if (arrived.Count == 0) UsbChanged?.Invoke(devices, null);
        foreach (var device in arrived) UsbChanged?.Invoke(devices, device);
    }

    // Dispositivos USB de primeiro nível: sem hubs raiz e sem as interfaces (&MI_) de dispositivos compostos.
    private static List<UsbDeviceState> ReadUsbDevices(bool locate = true)
    {
        var devices = new List<UsbDeviceState>();
        // The doubled backslash escapes the backslash in the WQL LIKE pattern, matching IDs that
        // begin with USB\.
        using var searcher = new ManagementObjectSearcher(@"root\cimv2", @"SELECT * FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB\\%'");
        using var results = searcher.Get();
        foreach (ManagementObject device in results)
        {
            using (device)
            {
                var id = Convert.ToString(device["PNPDeviceID"]) ?? "";
                if (id == "" || id.Contains("ROOT_HUB", StringComparison.OrdinalIgnoreCase) || id.Contains("&MI_", StringComparison.OrdinalIgnoreCase)) continue;
                // The name falls back to Description, then to the ID itself.
                var name = device["Name"] as string ?? device["Description"] as string ?? id;
                // A missing error code is treated as 0, meaning the device counts as working.
                var errorCode = device["ConfigManagerErrorCode"] is null ? 0u : Convert.ToUInt32(device["ConfigManagerErrorCode"]);
                devices.Add(new UsbDeviceState(id, name, locate ? LocationPath(device) : "", errorCode == 0, errorCode));
            }
        }
        return devices;
    }

    // DEVPKEY_Device_LocationPaths identifica a porta física (ex.: PCIROOT(0)#PCI(1400)#USBROOT(0)#USB(2));
    // sem ele, LocationInformation (ex.: Port_#0002.Hub_#0001).
    private static string LocationPath(ManagementObject device)
    {
        try
        {
            // Calls the entity's GetDeviceProperties method for the single location-paths key, and
            // only the first returned path is used.
            var input = device.GetMethodParameters("GetDeviceProperties");
            input["devicePropertyKeys"] = new[] { "DEVPKEY_Device_LocationPaths" };
            using var output = device.InvokeMethod("GetDeviceProperties", input, null);
            if (output?["deviceProperties"] is ManagementBaseObject[] properties
                && properties.Length > 0
                && properties[0]["Data"] is string[] paths
                && paths.Length > 0
                && !string.IsNullOrWhiteSpace(paths[0]))
                return paths[0];
        }
        catch { }
        // Used when the call fails or returns no path, giving an empty string if this property is
        // also missing.
        return Convert.ToString(device["LocationInformation"]) ?? "";
    }

    private static HashSet<string>? PhysicalAdapterIds()
    {
        // Null tells GetNetworkAdapters to skip physical filtering. It is returned on non-Windows
        // systems and on any WMI failure.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\cimv2", "SELECT GUID FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE");
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var results = searcher.Get();
            foreach (ManagementObject adapter in results)
            {
                using (adapter)
                {
                    // Only non-empty GUIDs are kept. An empty set, unlike null, filters out every
                    // adapter.
                    if (Convert.ToString(adapter["GUID"]) is { Length: > 0 } guid) ids.Add(guid);
                }
            }
            return ids;
        }
        catch { return null; }
    }
}
