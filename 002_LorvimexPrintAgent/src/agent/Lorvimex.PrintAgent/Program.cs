using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Net.Sockets;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using QRCoder;

namespace Lorvimex.PrintAgent;

public sealed class AgentSettings
{
    public string PortalUrl { get; set; } = "https://test-equipment.portal.example";
    public string StationName { get; set; } = Environment.MachineName;
    public string ProtectedToken { get; set; } = "";
    public string Token { get; set; } = "";
    public string AssetPrinterName { get; set; } = "";
    public string PrinterName { get; set; } = "";
    public bool PrinterSelectionConfigured { get; set; }
    public string AssetNetworkPrinterIp { get; set; } = "";
    public string NetworkPrinterIp { get; set; } = "";
    public string AssetPrinterProfileKey { get; set; } = "elgin_l42";
    public string PrinterProfileKey { get; set; } = "elgin_l42";
    public string AssetFormat { get; set; } = "compact";
    public double AssetLabelWidthMm { get; set; } = 34;
    public double AssetLabelHeightMm { get; set; } = 21.5;
    public double AssetPageWidthMm { get; set; } = 105;
    public double AssetPageHeightMm { get; set; } = 25;
    public double AssetMarginLeftMm { get; set; } = 1.7;
    public double AssetMarginTopMm { get; set; } = 0;
    public double AssetHorizontalGapMm { get; set; } = 0;
    public int AssetColumns { get; set; } = 3;
    public double AssetFontScale { get; set; } = 1.0;
    public string AssetSensorMode { get; set; } = "Gap";
    public double AssetGapOrMarkMm { get; set; } = 3;
    public double AssetSensorOffsetMm { get; set; } = 0;
    public bool AssetRotate180 { get; set; } = false;
    public string DefectFormat { get; set; } = "100x150";
    public double DefectLabelWidthMm { get; set; } = 100;
    public double DefectLabelHeightMm { get; set; } = 150;
    public double DefectPageWidthMm { get; set; } = 102.5;
    public double DefectPageHeightMm { get; set; } = 150;
    public double DefectMarginLeftMm { get; set; } = 1.25;
    public double DefectMarginTopMm { get; set; } = 0;
    public string SensorMode { get; set; } = "BlackMark";
    public double GapOrMarkMm { get; set; } = 3;
    public double SensorOffsetMm { get; set; } = 0;
    public bool Rotate180 { get; set; } = false;
    public bool NetworkRotationCorrectionV2 { get; set; } = true;
    public bool StartWithWindows { get; set; } = true;
    public bool AgentEnabled { get; set; } = true;
}

public sealed record PairingRequest(int RequestId, string RequestCode, string Secret, DateTime ExpiresAtUtc);
public sealed record PairingStatus(string Status, bool Authorized, string Token, string Message);
public sealed record DefectItem(string Name, string Detail);
public sealed record DefectLabelData(
    string EquipmentId,
    string SerialNumber,
    string Manufacturer,
    string Model,
    string Category,
    string Lot,
    string Processor,
    string Memory,
    string Storage,
    string Gpu,
    string Technician,
    string PrintedAt,
    string LookupUrl,
    List<DefectItem> Defects,
    int? BatteryRuntimeMinutes = null,
    string ScreenSize = "",
    string ScreenResolution = "",
    string MonitorInputs = "");
