using System;
using System.Collections.Generic;

namespace Lorvimex.EquipmentTest.Models;

/// <summary>
/// The trailing members are optional: Defects and BatteryRuntimeMinutes default to null and Gpu to
/// an empty string. Existing positional constructions therefore need only the first eleven
/// arguments.
/// </summary>
public sealed record EquipmentLabelData(
    string EquipmentId,
    string SerialNumber,
    string Manufacturer,
    string Model,
    string Processor,
    string Memory,
    string Storage,
    string Technician,
    string Result,
    DateTime CompletedAt,
    string LookupUrl,
    IReadOnlyList<string>? Defects = null,
    string Gpu = "",
    int? BatteryRuntimeMinutes = null);

/// <summary>
/// Lote pré-cadastrado no portal.
/// </summary>
public sealed record PortalLot(
    int Id,
    string BatchName,
    string Supplier,
    string PurchaseReference,
    string ReceivedDate,
    string Category,
    string Manufacturer,
    string Model,
    string LotStatus,
    int TotalUnits,
    int RegisteredUnits)
{
    /// <summary>
    /// Shows progress as registered/total. For example, "Lote 7 · sem fornecedor · 3/10" when
    /// Supplier is blank or whitespace.
    /// </summary>
    public string DisplayName => $"{BatchName} · {(string.IsNullOrWhiteSpace(Supplier) ? "sem fornecedor" : Supplier)} · {RegisteredUnits}/{TotalUnits}";
    /// <summary>
    /// Any control that renders the lot through ToString shows DisplayName.
    /// </summary>
    public override string ToString() => DisplayName;
}

/// <summary>Resultado da tentativa de envio de um laudo ao portal central.</summary>
public sealed record PortalUploadResult(bool Uploaded, bool Queued, string Message, string? LookupUrl = null);

/// <summary>Resultado de drenar a fila local para o portal quando a rede/portal voltar.</summary>
public sealed record PortalFlushResult(int Sent, int Pending, bool Connected, string? Error = null);

/// <summary>Usuário autenticado pelo portal (técnico, estoque ou administrador).</summary>
public sealed record PortalUser(int Id, string Username, string FullName, string Role);

/// <summary>Equipamento já cadastrado no portal com o mesmo número de série.</summary>
public sealed record PortalEquipmentMatch(
    string EquipmentCode,
    string Manufacturer,
    string Model,
    string Status,
    string ProductionStatus,
    int? BatteryRuntimeMinutes,
    string? BatteryTestProfile);

/// <summary>Laudo guardado na fila local (outbox) até ser enviado ao portal.</summary>
public sealed record DiagnosticUploadEnvelope(DiagnosticRecord Record, int? RecoveryBatchId, DateTime QueuedAt);
