using System.IO;
using System.Text.Json;
using Lorvimex.EquipmentTest.Models;

namespace Lorvimex.EquipmentTest.Services;

/// <summary>
/// Histórico local dos diagnósticos concluídos neste computador (um arquivo JSON por sessão),
/// consultado pela série quando o portal não está disponível.
/// </summary>
public sealed class HistoryService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _folder;

    public HistoryService(string? storageRoot = null)
    {
        var root = storageRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorvimex", "EquipmentTest");
        _folder = Path.Combine(root, "history");
    }

    public void Save(DiagnosticRecord record)
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(Path.Combine(_folder, $"{record.SessionId:N}.json"), JsonSerializer.Serialize(record, JsonOptions));
    }

    public DiagnosticRecord? FindLatestBySerial(string? serialNumber)
    {
        if (string.IsNullOrWhiteSpace(serialNumber) || !Directory.Exists(_folder)) return null;
        DiagnosticRecord? latest = null;
        foreach (var path in Directory.EnumerateFiles(_folder, "*.json"))
        {
            DiagnosticRecord? record;
            try { record = JsonSerializer.Deserialize<DiagnosticRecord>(File.ReadAllText(path), JsonOptions); }
            catch (Exception ex) when (ex is JsonException or IOException) { continue; }
            if (record is null || !string.Equals(record.SerialNumber?.Trim(), serialNumber.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
            if (latest is null || record.CompletedAt > latest.CompletedAt) latest = record;
        }
        return latest;
    }
}
