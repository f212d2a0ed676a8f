// Stand-in for the LibreHardwareMonitorLib package (namespace LibreHardwareMonitor.Hardware), which is not served here.
// Written from its callers (SensorService and the sensor stages of MainWindow): only Computer, IHardware, ISensor and
// SensorType. It is not the real sensor driver: it lists the kernel's /sys/class/hwmon temperatures and fans where they
// exist and nothing elsewhere (on Windows the list stays empty and SensorService falls back to ACPI/WMI).
using System.IO;

namespace LibreHardwareMonitor.Hardware;

public enum SensorType
{
    Temperature,
    Fan
}

public interface ISensor
{
    string Name { get; }
    float? Value { get; }
    SensorType SensorType { get; }
}

public interface IHardware
{
    string Name { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
}

public sealed class Computer
{
    private const string HwmonRoot = "/sys/class/hwmon";

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }

    public IList<IHardware> Hardware { get; private set; } = new List<IHardware>();

    public void Open()
    {
        Hardware = Directory.Exists(HwmonRoot)
            ? Directory.GetDirectories(HwmonRoot).OrderBy(x => x, StringComparer.Ordinal).Select(x => (IHardware)new HwmonHardware(x)).ToList()
            : new List<IHardware>();
    }

    public void Close() => Hardware = new List<IHardware>();

    private static string? ReadText(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
        catch { return null; }
    }

    private sealed class HwmonHardware : IHardware
    {
        private readonly HwmonSensor[] _sensors;

        public HwmonHardware(string folder)
        {
            Name = ReadText(Path.Combine(folder, "name")) ?? Path.GetFileName(folder);
            _sensors = Directory.GetFiles(folder, "*_input")
                .Select(path => (Path: path, Prefix: Path.GetFileName(path)[..^"_input".Length]))
                .Where(x => x.Prefix.StartsWith("temp", StringComparison.Ordinal) || x.Prefix.StartsWith("fan", StringComparison.Ordinal))
                .OrderBy(x => x.Prefix, StringComparer.Ordinal)
                .Select(x => new HwmonSensor(
                    x.Path,
                    ReadText(Path.Combine(folder, x.Prefix + "_label")) ?? x.Prefix,
                    x.Prefix.StartsWith("temp", StringComparison.Ordinal) ? SensorType.Temperature : SensorType.Fan))
                .ToArray();
        }

        public string Name { get; }
        public ISensor[] Sensors => _sensors;
        public IHardware[] SubHardware => [];

        public void Update()
        {
            foreach (var sensor in _sensors) sensor.Update();
        }
    }

    private sealed class HwmonSensor(string path, string name, SensorType type) : ISensor
    {
        public string Name { get; } = name;
        public float? Value { get; private set; }
        public SensorType SensorType { get; } = type;

        // The kernel gives temperatures in millidegrees Celsius and fans in RPM.
        public void Update() => Value = float.TryParse(ReadText(path), System.Globalization.CultureInfo.InvariantCulture, out var raw)
            ? SensorType == SensorType.Temperature ? raw / 1000f : raw
            : null;
    }
}
