using System.Management;

namespace Lorvimex.EquipmentTest.Services;

public sealed record UsbDeviceState(string Id, string Name, string LocationPath, bool Working, uint ErrorCode);

public sealed record NetworkAdapterState(
    string Id,
    string Name,
    bool IsWifi,
    bool Connected,
    string IpAddress,
    long SpeedMbps,
    string Status);
