/*
 * Immutable record of one battery autonomy test and its timestamp.
 */
using Lorvimex.EquipmentTest.Models;

namespace Lorvimex.EquipmentTest;

public sealed record BatteryAutonomyResult(
    int Minutes,
    string Profile,
    bool Estimated,
    DateTime TestedAt);
