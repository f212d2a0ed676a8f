/*
 * Collects a flat list of current sensor values from several sources. LibreHardwareMonitor
 * readings come first, walking its hardware tree. WMI ACPI thermal zones, Win32_Fan and Dell DCIM
 * sensors are then added only where no reading with the same type, hardware and name exists. A
 * lock serialises reads and Dispose, and the monitoring Computer is created and opened once, then
 * reused until Dispose resets it.
 */
using System.Management;
using LibreHardwareMonitor.Hardware;

namespace Lorvimex.EquipmentTest.Services;

/// <summary>
/// Hardware is the source label and Name the sensor label; Value is in the units of Type, such as
/// °C for temperatures and RPM for fans.
/// </summary>
public sealed record SensorReading(string Hardware, string Name, SensorType Type, float Value);

public sealed class SensorService : IDisposable
{
    /// <summary>
    /// Guards _computer and _opened, so concurrent ReadAsync calls and Dispose never touch the
    /// Computer at the same time.
    /// </summary>
    private readonly object _gate = new();
    private Computer? _computer;
    private string? _error;
    private bool _opened;

    /// <summary>
    /// Holds the message of the last failed read; a successful read clears it.
    /// </summary>
    public string? Error => _error;

    public Task<IReadOnlyList<SensorReading>> ReadAsync() => Task.Run(Read);

    /// <summary>
    /// An exception from the hardware tree yields an empty list and sets Error. The WMI and Dell
    /// steps swallow their own errors, so they never fail the read.
    /// </summary>
    private IReadOnlyList<SensorReading> Read()
    {
        lock (_gate)
        {
            try
            {
                _computer ??= new Computer
                {
                    IsCpuEnabled = true,
                    IsGpuEnabled = true,
                    IsMotherboardEnabled = true,
                    IsStorageEnabled = true,
                    IsMemoryEnabled = true,
                    IsNetworkEnabled = true
                };
                if (!_opened)
                {
                    _computer.Open();
                    _opened = true;
                }
                var readings = new List<SensorReading>();
                foreach (var hardware in _computer.Hardware) Visit(hardware, readings);
                AppendAcpiAndWmi(readings);
                AppendDellCommandMonitor(readings);
                _error = null;
                return readings;
            }
            catch (Exception ex)
            {
                _error = ex.Message;
                return Array.Empty<SensorReading>();
            }
        }
    }

    /// <summary>
    /// Calls Update before reading each node, so values are current; null and NaN readings are
    /// skipped, and sub-hardware is visited recursively.
    /// </summary>
    private static void Visit(IHardware hardware, List<SensorReading> readings)
    {
        hardware.Update();
        foreach (var sensor in hardware.Sensors)
        {
            if (sensor.Value is { } value && !float.IsNaN(value))
            {
                readings.Add(new SensorReading(hardware.Name, sensor.Name, sensor.SensorType, value));
            }
        }
        foreach (var child in hardware.SubHardware) Visit(child, readings);
    }

    /// <summary>
    /// Each query has its own try, so a missing thermal class does not stop the fan query.
    /// </summary>
    private static void AppendAcpiAndWmi(List<SensorReading> readings)
    {
        try
        {
            using var thermal = new ManagementObjectSearcher(@"root\wmi", "SELECT InstanceName, CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
            using var thermalResults = thermal.Get();
            foreach (ManagementObject item in thermalResults)
            {
                using (item)
                {
                    // The value is in tenths of kelvin: 3132 gives 313.2 - 273.15 = 40.05 °C.
                    // Readings outside the open range 0..130 are dropped.
                    float celsius = Convert.ToSingle(item["CurrentTemperature"]) / 10f - 273.15f;
                    if (celsius is > 0 and < 130)
                    {
                        AddUnique(readings, new SensorReading("ACPI / Firmware", item["InstanceName"] as string ?? "Zona térmica", SensorType.Temperature, celsius));
                    }
                }
            }
        }
        catch
        {
        }

        try
        {
            using var fan = new ManagementObjectSearcher(@"root\cimv2", "SELECT Name, DeviceID, DesiredSpeed FROM Win32_Fan");
            using var fanResults = fan.Get();
            foreach (ManagementObject item in fanResults)
            {
                using (item)
                {
                    // A null speed becomes 0 and is then filtered out.
                    float rpm = item["DesiredSpeed"] is null ? 0 : Convert.ToSingle(item["DesiredSpeed"]);
                    if (rpm is > 0 and < 30000)
                    {
                        // With DeviceID null, the interpolation leaves a trailing space, which
                        // Trim removes.
                        AddUnique(readings, new SensorReading("WMI / Placa-mãe", $"{item["Name"] ?? "Cooler"} {item["DeviceID"]}".Trim(), SensorType.Fan, rpm));
                    }
                }
            }
        }
        catch
        {
        }
    }

    private static void AppendDellCommandMonitor(List<SensorReading> readings)
    {
        try
        {
            using var query = new ManagementObjectSearcher(@"root\dcim\sysman", "SELECT ElementName, CurrentReading, BaseUnits, UnitModifier FROM DCIM_NumericSensor");
            using var queryResults = query.Get();
            foreach (ManagementObject item in queryResults)
            {
                using (item)
                {
                    string name = item["ElementName"] as string ?? "Sensor Dell";
                    // Readings that do not parse as a number are skipped.
                    if (!double.TryParse(Convert.ToString(item["CurrentReading"]), out double current))
                    {
                        continue;
                    }
                    int modifier = item["UnitModifier"] is null ? 0 : Convert.ToInt32(item["UnitModifier"]);
                    // UnitModifier is a power of ten: 425 with modifier -1 gives 42.5.
                    float value = (float)(current * Math.Pow(10, modifier));
                    int units = item["BaseUnits"] is null ? 0 : Convert.ToInt32(item["BaseUnits"]);
                    // A name containing "temperature" counts as a temperature even when the units
                    // are not 2, 3 or 4, and then no conversion is applied.
                    bool temperature = name.Contains("temperature", StringComparison.OrdinalIgnoreCase) || units is 2 or 3 or 4;
                    if (temperature)
                    {
                        // BaseUnits: 2=°C, 3=°F, 4=Kelvin.
                        if (units == 3) value = (value - 32) * 5 / 9;
                        // Example: 104 °F becomes 40 °C; 313.15 K becomes 40 °C.
                        if (units == 4) value -= 273.15f;
                        if (value is > 0 and < 130) AddUnique(readings, new SensorReading("Dell Command | Monitor", name, SensorType.Temperature, value));
                    }
                    else if (name.Contains("fan", StringComparison.OrdinalIgnoreCase) || name.Contains("cooling", StringComparison.OrdinalIgnoreCase))
                    {
                        if (value is > 0 and < 30000) AddUnique(readings, new SensorReading("Dell Command | Monitor", name, SensorType.Fan, value));
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Matches type exactly and hardware and name case-insensitively, so the first reading added
    /// wins. Readings from Visit go in without this check.
    /// </summary>
    private static void AddUnique(List<SensorReading> readings, SensorReading candidate)
    {
        if (!readings.Any(x => x.Type == candidate.Type && x.Hardware.Equals(candidate.Hardware, StringComparison.OrdinalIgnoreCase) && x.Name.Equals(candidate.Name, StringComparison.OrdinalIgnoreCase)))
        {
            readings.Add(candidate);
        }
    }

    /// <summary>
    /// Close errors are ignored. The fields are reset, so a later Read builds and opens a new
    /// Computer.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            try { _computer?.Close(); } catch { }
            _computer = null;
            _opened = false;
        }
    }
}
