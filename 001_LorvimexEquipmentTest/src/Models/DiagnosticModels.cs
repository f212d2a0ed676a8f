/*
 * Holds the persisted application settings as a mutable class with defaults, plus two immutable
 * records: one for a single diagnostic test outcome and one for a per-component assessment.
 * AppSettings is shaped for System.Text.Json. Its public get/set properties round-trip, except the
 * two marked JsonIgnore, which exist only in memory after a load.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorvimex.EquipmentTest.Models;

public sealed class AppSettings
{
    public bool StartWithWindows { get; set; }
    public bool AutoSaveSession { get; set; } = true;
    public bool ConfirmBeforeClosing { get; set; } = true;
    public string TechnicianName { get; set; } = "";
    /// <summary>
    /// The default is computed when the object is constructed, from the current user's Documents
    /// folder, so a settings file that contains ReportFolder replaces it.
    /// </summary>
    public string ReportFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Lorvimex Equipment-Test", "Relatórios");
    public int PixelPhaseSeconds { get; set; } = 5;
    public int StressTestSeconds { get; set; } = 15;
    public int ExpectedUsbPorts { get; set; } = 4;
    public double LabelWidthMm { get; set; } = 34;
    public double LabelHeightMm { get; set; } = 21.5;
    /// <summary>
    /// With the defaults, three 34 mm labels plus the 1.7 mm left margin and no gap take 103.7 mm
    /// of the 105 mm page width.
    /// </summary>
    public double LabelPageWidthMm { get; set; } = 105;
    public double LabelPageHeightMm { get; set; } = 25;
    public int LabelColumns { get; set; } = 3;
    public double LabelMarginLeftMm { get; set; } = 1.7;
    public double LabelMarginTopMm { get; set; }
    public double LabelHorizontalGapMm { get; set; }
    public int LabelCopies { get; set; } = 1;
    public int LabelFontScalePercent { get; set; } = 100;
    public string DefaultPrinterName { get; set; } = "Elgin L42 PRO";
    public string DefectPrinterName { get; set; } = "L42 PRO FULL";
    public double DefectLabelWidthMm { get; set; } = 100;
    public double DefectLabelHeightMm { get; set; } = 150;
    public double DefectPageWidthMm { get; set; } = 102.5;
    public double DefectPageHeightMm { get; set; } = 150;
    public double DefectMarginLeftMm { get; set; } = 1.25;
    public double DefectMarginTopMm { get; set; }
    public int DefectCopies { get; set; } = 1;
    public string DefectPrintMode { get; set; } = "RawEpl";
    public string DefectSensorMode { get; set; } = "BlackMark";
    public double DefectSensorOffsetMm { get; set; }
    public double DefectGapOrMarkMm { get; set; } = 3;
    public bool DefectRotate180 { get; set; } = true;
    public bool DefectCalibrateBeforePrint { get; set; } = true;
    public string PortalBaseUrl { get; set; } = "https://equipment-portal.example";
    public bool AutoUploadDiagnostics { get; set; } = true;
    public int? SelectedRecoveryBatchId { get; set; }
    /// <summary>
    /// This is the serialized form of the token; the plain PortalApiToken below is never written to
    /// JSON.
    /// </summary>
    public string ProtectedPortalApiToken { get; set; } = "";
    public string LastPortalUsername { get; set; } = "";
    public string CachedPortalUsername { get; set; } = "";
    public string CachedPortalFullName { get; set; } = "";
    public string CachedPortalRole { get; set; } = "tecnico";
    public int CachedPortalUserId { get; set; }
    public DateTime? CachedPortalLoginAt { get; set; }

    /// <summary>
    /// JsonIgnore keeps this out of both serialization and deserialization, so it is empty after
    /// loading until code fills it from elsewhere.
    /// </summary>
    [JsonIgnore] public string PortalApiToken { get; set; } = "";
    public string ProtectedPortalPassword { get; set; } = "";
    /// <summary>
    /// Like PortalApiToken, this is excluded from JSON; only ProtectedPortalPassword is stored.
    /// </summary>
    [JsonIgnore] public string PortalPassword { get; set; } = "";
}
/// <summary>
/// The timing fields default to null, so a record can be built from only Id, Name, Status and
/// Detail.
/// </summary>
public sealed record DiagnosticTestRecord(string Id, string Name, string Status, string Detail, DateTime? StartedAt = null, DateTime? CompletedAt = null, int? DurationSeconds = null);
public sealed record ComponentAssessmentRecord(string ComponentKey, string ComponentName, string EvidenceType, string Status, string Detail);
