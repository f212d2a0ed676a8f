/*
 * Holds the data that an equipment test passes around. HardwareSnapshot gathers detected hardware
 * facts as text, nullable numbers and string lists. TestStatus and EquipmentKind list the test
 * outcomes and equipment categories, and EquipmentProfile pairs a kind with its display text.
 * TestItem tracks one test's status, detail and timing, and raises PropertyChanged so bound views
 * refresh. Setting Status moves its timestamps, while RestoreTiming overwrites them directly.
 */
namespace Lorvimex.EquipmentTest.Models;

using System;
using System.Collections.Generic;
using System.ComponentModel;

/// <summary>
/// Text properties start as placeholder strings rather than null, so they can be shown without null
/// checks. Nullable numbers stay null when a value was not obtained, which keeps "unknown" apart
/// from a real zero.
/// </summary>
public sealed class HardwareSnapshot
{
    public string Manufacturer { get; set; } = "Não informado";
    public string Model { get; set; } = "Não informado";
    public string SerialNumber { get; set; } = "Não informado";
    public string Processor { get; set; } = "Não informado";
    public string ProcessorFrequency { get; set; } = "Não informado";
    public bool ProcessorEmbedded { get; set; }
    public string ProcessorEmbeddingDetection { get; set; } = "Processador removível ou encaixe não confirmado pelo firmware";
    public string Memory { get; set; } = "Não informado";
    public string MemoryFrequency { get; set; } = "Não informado";
    /// <summary>
    /// These slot counts are nullable because the firmware may not report memory banks, unlike
    /// SolderedMemoryModules, which defaults to 0.
    /// </summary>
    public int? TotalMemoryDevices { get; set; }
    public string MemorySlotDetection { get; set; } = "Firmware não informou os bancos de memória";
    public int? UpgradeableMemorySlots { get; set; }
    public int? UsedUpgradeableMemorySlots { get; set; }
    public int SolderedMemoryModules { get; set; }
    public bool MemoryEntirelyEmbedded { get; set; }
    public string OperatingSystem { get; set; } = "Não informado";
    public bool HasEmbeddedOemKey { get; set; }
    public string EmbeddedOemOperatingSystem { get; set; } = "Nenhuma licença OEM embutida detectada";
    /// <summary>
    /// The list properties are get-only and start empty, so callers add entries rather than replace
    /// the list.
    /// </summary>
    public List<string> UsbControllers { get; } = [];
    public List<string> Cameras { get; } = [];
    public List<string> Disks { get; } = [];
    public string StorageEmbeddingDetection { get; set; } = "Armazenamento removível ou formato não confirmado pelo Windows";
    public bool StorageEntirelyEmbedded { get; set; }
    public List<string> AudioDevices { get; } = [];
    public List<string> VideoControllers { get; } = [];
    public List<string> Monitors { get; } = [];
    public List<string> NetworkAdapters { get; } = [];
    public double? CpuTemperatureC { get; set; }
    public int? FanRpm { get; set; }
    public int? BatteryPercent { get; set; }
    public string BatteryState { get; set; } = "Não detectada";
    public int? BatteryHealthPercent { get; set; }
    public int? BatteryDesignCapacityMWh { get; set; }
    public int? BatteryFullChargeCapacityMWh { get; set; }
    public int? BatteryCycleCount { get; set; }

    public string ProductName { get; set; } = "Não informado";
    public string SystemFamily { get; set; } = "Não informado";
    public string SystemSku { get; set; } = "Não informado";
    public string Baseboard { get; set; } = "Não informado";
    public string ChassisType { get; set; } = "Não identificado";
    public EquipmentKind DetectedEquipmentKind { get; set; } = EquipmentKind.Other;
    public string OnlineLookupUrl { get; set; } = "";
    public List<string> DriverIssues { get; } = [];
    public List<string> KeyboardDevices { get; } = [];
    public bool CameraWorking { get; set; }
    public bool AudioWorking { get; set; }
    public bool TouchpadDetected { get; set; }
    public bool StorageHealthy { get; set; }
    public bool VideoHealthy { get; set; }
}

/// <summary>
/// Pending is the first member, so it is the default value and a new TestItem starts out Pending.
/// </summary>
public enum TestStatus
{
    Pending,
    Running,
    Passed,
    Failed,
    Skipped,
    PassedWithNotes,
    Error
}

public enum EquipmentKind
{
    Notebook,
    Desktop,
    AllInOne,
    MiniPc,
    Gamer,
    Other
}

public sealed record EquipmentProfile(EquipmentKind Kind, string Name, string Icon, string Description);

public sealed class TestItem : INotifyPropertyChanged
{
    private TestStatus _status;
    private string _detail = "";
    private DateTime? _startedAt;
    private DateTime? _completedAt;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Icon { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string Mode { get; init; } = "";

    /// <summary>
    /// Pending clears both times. Running keeps an existing start through ??= and clears the end.
    /// Any other status keeps or sets the start and stamps the end. For example, going from Pending
    /// straight to Passed sets both times to "now" from two separate clock reads.
    /// </summary>
    public TestStatus Status
    {
        get => _status;
        set
        {
            // An equal value returns early, so no events fire and the timestamps stay as they are.
            if (_status == value) return;
            _status = value;
            if (value == TestStatus.Pending) _startedAt = _completedAt = null;
            else if (value == TestStatus.Running) { _startedAt ??= DateTime.Now; _completedAt = null; }
            else { _startedAt ??= DateTime.Now; _completedAt = DateTime.Now; }
            OnPropertyChanged(nameof(Status));
            // The label and both times are derived from or changed by Status, so each one gets its
            // own notification.
            OnPropertyChanged(nameof(StatusLabel));
            OnPropertyChanged(nameof(StartedAt));
            OnPropertyChanged(nameof(CompletedAt));
        }
    }

    public string Detail
    {
        get => _detail;
        set
        {
            if (_detail == value) return;
            _detail = value;
            OnPropertyChanged(nameof(Detail));
        }
    }

    /// <summary>
    /// The default arm returns the enum name for any value outside the named members, such as a
    /// cast integer.
    /// </summary>
    public string StatusLabel => Status switch
    {
        TestStatus.Pending => "Pendente",
        TestStatus.Running => "Em andamento",
        TestStatus.Passed => "Aprovado",
        TestStatus.PassedWithNotes => "Aprovado com ressalvas",
        TestStatus.Failed => "Reprovado",
        TestStatus.Skipped => "Ignorado",
        TestStatus.Error => "Erro",
        _ => Status.ToString()
    };

    public DateTime? StartedAt => _startedAt;
    public DateTime? CompletedAt => _completedAt;

    /// <summary>
    /// This sets both times without touching Status and without checking their order. Set Status
    /// first, because a later change to a finished status would overwrite CompletedAt with the
    /// current time.
    /// </summary>
    public void RestoreTiming(DateTime? startedAt, DateTime? completedAt)
    {
        _startedAt = startedAt;
        _completedAt = completedAt;
        OnPropertyChanged(nameof(StartedAt));
        OnPropertyChanged(nameof(CompletedAt));
    }

    /// <summary>
    /// The null-conditional invoke makes raising an event with no subscribers a no-op.
    /// </summary>
    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
