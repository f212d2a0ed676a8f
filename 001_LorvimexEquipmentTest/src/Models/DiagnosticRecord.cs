using System;
using System.Collections.Generic;

namespace Lorvimex.EquipmentTest.Models;

/// <summary>
/// Complete diagnostic payload.
/// </summary>
/// <param name="SessionId">Identifier of the diagnostic session.</param>
/// <param name="EquipmentId">Identifier of the equipment.</param>
/// <param name="SerialNumber">Equipment serial reported locally.</param>
/// <param name="Manufacturer">Equipment manufacturer resolved locally.</param>
/// <param name="Model">Equipment model resolved locally.</param>
/// <param name="EquipmentType">Resolved equipment type.</param>
/// <param name="Processor">Operational processor description.</param>
/// <param name="ProcessorFrequency">Operational processor frequency.</param>
/// <param name="Memory">Operational memory description.</param>
/// <param name="MemoryFrequency">Operational memory frequency.</param>
/// <param name="Storage">Operational storage description.</param>
/// <param name="Gpu">Operational GPU description.</param>
/// <param name="ProcessorOrigin">Origin of the processor values.</param>
/// <param name="MemoryOrigin">Origin of the memory values.</param>
/// <param name="StorageOrigin">Origin of the storage values.</param>
/// <param name="TotalMemoryDevices">Total physical memory modules reported by the firmware.</param>
/// <param name="UpgradeableMemorySlots">Memory slots available for user upgrade.</param>
/// <param name="UsedUpgradeableMemorySlots">Upgradeable memory slots populated at test time.</param>
/// <param name="SolderedMemoryModules">Memory modules integrated into the mainboard.</param>
/// <param name="EmbeddedOemOperatingSystem">Windows activation license name embedded by OEM firmware.</param>
/// <param name="BatteryHealthPercent">Derived battery health percentage.</param>
/// <param name="BatteryCycleCount">Battery cycle count reported by firmware.</param>
/// <param name="BatteryDesignCapacityMWh">Design capacity in mWh.</param>
/// <param name="BatteryFullChargeCapacityMWh">Full charge capacity in mWh.</param>
/// <param name="BatteryRuntimeMinutes">Estimated runtime in minutes.</param>
/// <param name="BatteryTestProfile">Battery test profile.</param>
/// <param name="BatteryTestedAt">Timestamp when the battery test completed.</param>
/// <param name="TechnicianUserId">Technician user ID.</param>
/// <param name="Technician">Technician name.</param>
/// <param name="StartedAt">Operational start timestamp.</param>
/// <param name="CompletedAt">Operational completion timestamp.</param>
/// <param name="DurationSeconds">Operational duration in seconds.</param>
/// <param name="OverallResult">Overall result value.</param>
/// <param name="Tests">Per-test result rows.</param>
/// <param name="Components">Computed per-component assessments.</param>
public sealed record DiagnosticRecord(
    Guid SessionId,
    string EquipmentId,
    string SerialNumber,
    string Manufacturer,
    string Model,
    string EquipmentType,
    string Processor,
    string ProcessorFrequency,
    string Memory,
    string MemoryFrequency,
    string Storage,
    string Gpu,
    string ProcessorOrigin,
    string MemoryOrigin,
    string StorageOrigin,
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
    string Technician,
    DateTime? StartedAt,
    DateTime CompletedAt,
    int? DurationSeconds,
    string OverallResult,
    IReadOnlyList<DiagnosticTestRecord> Tests,
    IReadOnlyList<ComponentAssessmentRecord>? Components = null);
