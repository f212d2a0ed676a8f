/*
 * Formats one equipment check as a plain-text report in Portuguese: header, hardware
 * identification, an optional battery line, one line per test, and then the counts and a verdict.
 */
using Lorvimex.EquipmentTest.Models;

namespace Lorvimex.EquipmentTest.Services;

public static class ReportService
{
    /// <summary>
    /// tests is copied to a list once, because it is walked four times. The three origin strings
    /// default to an unconfirmed label when not passed.
    /// </summary>
    public static string BuildText(string asset, string technician, EquipmentProfile profile, HardwareSnapshot hardware, IEnumerable<TestItem> tests, string processorOrigin = "Não confirmado", string memoryOrigin = "Não confirmado", string storageOrigin = "Não confirmado")
    {
        var all = tests.ToList();
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("LORVIMEX EQUIPMENT-TEST — RELATÓRIO TÉCNICO");
        builder.AppendLine(new string('=', 52));
        builder.AppendLine($"Equipamento: {asset}");
        builder.AppendLine($"Categoria: {profile.Name}");
        builder.AppendLine($"Técnico: {(string.IsNullOrWhiteSpace(technician) ? "Não informado" : technician)}");
        builder.AppendLine($"Data: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
        builder.AppendLine();
        builder.AppendLine("IDENTIFICAÇÃO DO HARDWARE");
        builder.AppendLine($"Fabricante/modelo: {hardware.Manufacturer} {hardware.Model}");
        builder.AppendLine($"Número de série: {hardware.SerialNumber}");
        builder.AppendLine($"Processador: {hardware.Processor} · origem: {processorOrigin}");
        builder.AppendLine($"Memória: {hardware.Memory} · origem: {memoryOrigin}");
        builder.AppendLine($"Bancos de memória: {hardware.MemorySlotDetection}");
        // An empty disk list prints a placeholder instead of an empty join.
        builder.AppendLine($"Armazenamento: {(hardware.Disks.Count == 0 ? "Não informado" : string.Join(" | ", hardware.Disks))} · origem: {storageOrigin}");
        builder.AppendLine($"Sistema: {hardware.OperatingSystem}");
        builder.AppendLine($"Licença OEM no firmware: {hardware.EmbeddedOemOperatingSystem}");
        // The battery line appears only when health is known; other missing battery values fall
        // back to dashes or placeholders.
        if (hardware.BatteryHealthPercent is { } health)
        {
            builder.AppendLine($"Bateria: saúde {health}% · carga {hardware.BatteryPercent?.ToString() ?? "não informada"}% · {hardware.BatteryFullChargeCapacityMWh?.ToString("N0") ?? "—"}/{hardware.BatteryDesignCapacityMWh?.ToString("N0") ?? "—"} mWh · ciclos {hardware.BatteryCycleCount?.ToString() ?? "não informados"}");
        }
        builder.AppendLine();
        builder.AppendLine("RESULTADOS");
        foreach (var test in all)
        {
            // The status is padded to 12 characters, so the names line up in a column.
            builder.AppendLine($"[{test.StatusLabel.ToUpperInvariant(),-12}] {test.Name} — {test.Detail}");
        }
        builder.AppendLine();
        // A status other than these three is listed above but counted in none; for example, 5
        // passed and 1 failed gives 5, 1, 0.
        builder.AppendLine($"Resumo: {all.Count(t => t.Status == TestStatus.Passed)} aprovados, {all.Count(t => t.Status == TestStatus.Failed)} reprovados, {all.Count(t => t.Status == TestStatus.Skipped)} ignorados.");
        // Any failure marks pending items; otherwise, even with no tests or all skipped, the
        // report says approved.
        builder.AppendLine($"Parecer: {(all.Any(t => t.Status == TestStatus.Failed) ? "EQUIPAMENTO COM PENDÊNCIAS" : "EQUIPAMENTO APROVADO NOS TESTES EXECUTADOS")}");
        return builder.ToString();
    }
}
