/*
 * Collects a hardware and licensing snapshot of a Windows machine, mostly from WMI, and fills a
 * HardwareSnapshot with display strings, counts and health flags. Capture runs the queries one
 * after another, and several steps depend on fields set earlier: Model and Processor must exist
 * before the equipment kind and processor embedding are judged. Query returns each WMI row as a
 * case-insensitive property dictionary and gives an empty list if the query throws. Value turns a
 * missing property into the placeholder "Não informado", and IsUseful rejects that placeholder and
 * the common firmware filler strings, so FirstUseful yields a fallback chain across WMI classes.
 */
using Lorvimex.EquipmentTest.Models;
using System.Management;
using System.Net.NetworkInformation;

namespace Lorvimex.EquipmentTest.Services;

public sealed class HardwareDiagnosticService
{
    /// <summary>
    /// Runs the synchronous Capture on the thread pool, so callers can await it without blocking on
    /// the WMI queries.
    /// </summary>
    public Task<HardwareSnapshot> CaptureAsync() => Task.Run(Capture);

    private HardwareSnapshot Capture()
    {
        var result = new HardwareSnapshot();

        // Each of these classes is read for its first row only; when a query fails or returns
        // nothing the variable stays null, and Value then reports the placeholder for every
        // property.
        var system = Query("root\\cimv2", "SELECT Manufacturer, Model, SystemFamily, SystemSKUNumber, PCSystemType, TotalPhysicalMemory FROM Win32_ComputerSystem").FirstOrDefault();
        var product = Query("root\\cimv2", "SELECT Vendor, Name, Version, SKUNumber, IdentifyingNumber FROM Win32_ComputerSystemProduct").FirstOrDefault();
        var board = Query("root\\cimv2", "SELECT Manufacturer, Product, SerialNumber FROM Win32_BaseBoard").FirstOrDefault();
        var enclosure = Query("root\\cimv2", "SELECT ChassisTypes, SerialNumber FROM Win32_SystemEnclosure").FirstOrDefault();

        result.Manufacturer = FirstUseful(Value(system, "Manufacturer"), Value(product, "Vendor"), Value(board, "Manufacturer"));
        // The firmware model is computed once and reused as the last fallback for ProductName,
        // SystemSku and the commercial model.
        var firmwareModel = FirstUseful(Value(system, "Model"), Value(product, "Name"), Value(board, "Product"));
        result.ProductName = FirstUseful(Value(product, "Name"), firmwareModel);
        result.SystemFamily = FirstUseful(Value(system, "SystemFamily"), Value(product, "Version"));
        result.SystemSku = FirstUseful(Value(system, "SystemSKUNumber"), Value(product, "SKUNumber"), firmwareModel);
        result.Model = ResolveCommercialModel(
            firmwareModel,
            result.SystemFamily,
            Value(product, "Version"),
            result.SystemSku);
        result.Baseboard = $"{Value(board, "Manufacturer")} {Value(board, "Product")}".Trim();
        // TotalPhysicalMemory is in bytes; for example 17179869184 divided by 1024 three times
        // gives "16.0 GB". If it does not parse, Memory is left unset.
        if (ulong.TryParse(Value(system, "TotalPhysicalMemory"), out var memory)) result.Memory = $"{memory / 1024d / 1024d / 1024d:0.0} GB";
        DetectMemorySlots(result);
        // Serial number falls back from the BIOS serial to the product identifying number, then
        // the enclosure, then the baseboard; filler values such as "System Serial Number" are
        // skipped by IsUseful.
        result.SerialNumber = FirstUseful(Value(Query("root\\cimv2", "SELECT SerialNumber FROM Win32_BIOS").FirstOrDefault(), "SerialNumber"), Value(product, "IdentifyingNumber"), Value(enclosure, "SerialNumber"), Value(board, "SerialNumber"));

        var processors = Query("root\\cimv2", "SELECT Name, SocketDesignation, UpgradeMethod, CurrentClockSpeed, MaxClockSpeed FROM Win32_Processor");
        // Multi-socket machines report one row per processor, so distinct names are joined with "
        // + "; with no usable name the result is an empty string.
        result.Processor = string.Join(" + ", processors.Select(x => Value(x, "Name")).Where(IsUseful).Distinct(StringComparer.OrdinalIgnoreCase));
        // Takes the highest of every max and current clock across all processors; unparsable
        // values become 0, and DefaultIfEmpty keeps Max from throwing when there are no rows. For
        // example 2800 MHz becomes "2.80 GHz".
        var processorMhz = processors
            .SelectMany(row => new[] { Value(row, "MaxClockSpeed"), Value(row, "CurrentClockSpeed") })
            .Select(value => int.TryParse(value, out var mhz) ? mhz : 0)
            .DefaultIfEmpty(0)
            .Max();
        if (processorMhz > 0) result.ProcessorFrequency = $"{processorMhz / 1000d:0.00} GHz";
        result.OperatingSystem = Value(Query("root\\cimv2", "SELECT Caption, Version FROM Win32_OperatingSystem").FirstOrDefault(), "Caption");
        var oemKey = Query("root\\cimv2", "SELECT OA3xOriginalProductKey, OA3xOriginalProductKeyDescription FROM SoftwareLicensingService").FirstOrDefault();
        // An embedded firmware key counts only if the key property holds a usable value; only then
        // is the OEM edition text filled, from the key description or, lacking that, from the
        // installed OS caption.
        result.HasEmbeddedOemKey = IsUseful(Value(oemKey, "OA3xOriginalProductKey"));
        if (result.HasEmbeddedOemKey)
        {
            var description = Value(oemKey, "OA3xOriginalProductKeyDescription");
            result.EmbeddedOemOperatingSystem = IsUseful(description)
                ? NormalizeOemDescription(description)
                : result.OperatingSystem + " · chave OEM/DM embutida no firmware (edição original não exposta)";
        }
        AddNames(result.UsbControllers, Query("root\\cimv2", "SELECT Name FROM Win32_USBController"));
        // Devices of class Camera are always kept, while Image-class devices such as scanners are
        // kept only when their name looks like a camera.
        var cameras = Query("root\\cimv2", "SELECT Name, PNPClass, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPClass='Camera' OR PNPClass='Image'").Where(x => Value(x, "PNPClass").Equals("Camera", StringComparison.OrdinalIgnoreCase) || IsCameraName(Value(x, "Name"))).ToList();
        AddNames(result.Cameras, cameras);
        // A camera is working only if at least one exists and every one has error code "0" or no
        // error code property at all.
        result.CameraWorking = cameras.Count > 0 && cameras.All(x => Value(x, "ConfigManagerErrorCode") is "0" or "Não informado");


        foreach (var row in Query("root\\cimv2", "SELECT Name, PNPClass, ConfigManagerErrorCode, Present FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0"))
        {
            // Devices whose Present is exactly "False" are skipped; a missing Present property
            // yields the placeholder and the device is still listed.
            if (!Value(row, "Present").Equals("False", StringComparison.OrdinalIgnoreCase))
                result.DriverIssues.Add($"{Value(row, "Name")} · {Value(row, "PNPClass")} · código {Value(row, "ConfigManagerErrorCode")}");
        }
        foreach (var row in Query("root\\cimv2", "SELECT Model, Size, Status, MediaType FROM Win32_DiskDrive"))
        {
            // Size is in bytes and is shown rounded to whole GB; the size segment is omitted when
            // Size does not parse.
            var size = ulong.TryParse(Value(row, "Size"), out var bytes) ? $" · {bytes / 1024d / 1024d / 1024d:0} GB" : "";
            result.Disks.Add($"{Value(row, "Model")}{size} · {Value(row, "Status")}");
        }
        DetectEmbeddedStorage(result);
        // Health relies on each disk string ending with its Status, so only disks whose status is
        // "OK" pass; an empty disk list is unhealthy, and any drive predicting failure then forces
        // the flag to false.
        result.StorageHealthy = result.Disks.Count > 0 && result.Disks.All(x => x.EndsWith("· OK", StringComparison.OrdinalIgnoreCase));
        if (Query("root\\wmi", "SELECT PredictFailure FROM MSStorageDriver_FailurePredictStatus").Any(x => Value(x, "PredictFailure").Equals("True", StringComparison.OrdinalIgnoreCase)))
            result.StorageHealthy = false;
        var audio = Query("root\\cimv2", "SELECT Name, Status FROM Win32_SoundDevice");
        AddNames(result.AudioDevices, audio);
        result.AudioWorking = audio.Count > 0 && audio.All(x => Value(x, "Status").Equals("OK", StringComparison.OrdinalIgnoreCase));
        var video = Query("root\\cimv2", "SELECT Name, Status FROM Win32_VideoController");
        AddNames(result.VideoControllers, video);
        result.VideoHealthy = video.Count > 0 && video.All(x => Value(x, "Status").Equals("OK", StringComparison.OrdinalIgnoreCase));

        AddNames(result.Monitors, Query("root\\cimv2", "SELECT Name FROM Win32_DesktopMonitor"));
        AddNames(result.KeyboardDevices, Query("root\\cimv2", "SELECT Name FROM Win32_Keyboard"));
        var pointing = Query("root\\cimv2", "SELECT Name, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPClass='Mouse' OR PNPClass='HIDClass'");
        result.TouchpadDetected = pointing.Any(x => { var name = Value(x, "Name"); return name.Contains("touchpad", StringComparison.OrdinalIgnoreCase) || name.Contains("precision", StringComparison.OrdinalIgnoreCase) || name.Contains("synaptics", StringComparison.OrdinalIgnoreCase) || name.Contains("elan", StringComparison.OrdinalIgnoreCase); });

        // Network adapters come from .NET rather than WMI; Speed is in bits per second, so
        // 1000000000 shows as "1000 Mbps", and a non-positive speed is omitted.
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
        {
            var speed = adapter.Speed > 0 ? $" · {adapter.Speed / 1_000_000} Mbps" : "";
            result.NetworkAdapters.Add($"{adapter.Name} · {adapter.NetworkInterfaceType} · {adapter.OperationalStatus}{speed}");
        }

        var battery = Query("root\\cimv2", "SELECT EstimatedChargeRemaining, BatteryStatus FROM Win32_Battery").FirstOrDefault();
        if (battery != null)
        {
            if (int.TryParse(Value(battery, "EstimatedChargeRemaining"), out var level)) result.BatteryPercent = level;
            result.BatteryState = BatteryStatus(Value(battery, "BatteryStatus"));
        }

        var staticData = Query("root\\wmi", "SELECT DesignedCapacity FROM BatteryStaticData").FirstOrDefault();
        var fullCharge = Query("root\\wmi", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity").FirstOrDefault();
        var cycleCount = Query("root\\wmi", "SELECT CycleCount FROM BatteryCycleCount").FirstOrDefault();
        // Capacities of zero or below are ignored so the health ratio below never divides by zero.
        if (int.TryParse(Value(staticData, "DesignedCapacity"), out var design) && design > 0) result.BatteryDesignCapacityMWh = design;
        if (int.TryParse(Value(fullCharge, "FullChargedCapacity"), out var full) && full > 0) result.BatteryFullChargeCapacityMWh = full;
        // Health is full-charge capacity over design capacity, rounded and clamped to 0–100; for
        // example 45000 over 50000 gives 90, and a full charge above design is capped at 100.
        if (result.BatteryDesignCapacityMWh is > 0 && result.BatteryFullChargeCapacityMWh is > 0)
            result.BatteryHealthPercent = (int)Math.Clamp(Math.Round(result.BatteryFullChargeCapacityMWh.Value / (double)result.BatteryDesignCapacityMWh.Value * 100), 0, 100);
        if (int.TryParse(Value(cycleCount, "CycleCount"), out var cycles) && cycles >= 0)
            result.BatteryCycleCount = cycles;

        // Only the first chassis type code is used; a missing enclosure or property yields 0,
        // which ChassisLabel maps to "Não identificado" and DetectKind treats as no chassis hint.
        var chassis = ArrayValues(enclosure, "ChassisTypes").Select(x => Convert.ToInt32(x)).FirstOrDefault();
        result.ChassisType = ChassisLabel(chassis);
        // Whether a battery row exists is passed as the last hint, which DetectKind reads with
        // LastOrDefault, so it must stay last in this argument list.
        result.DetectedEquipmentKind = DetectKind(chassis, Value(system, "PCSystemType"), result.Model, result.ProductName, battery != null);
        // Must run after Processor and DetectedEquipmentKind are set, because both feed the
        // embedding decision.
        DetectEmbeddedProcessor(result, processors);

        var lookup = $"{result.Manufacturer} {result.Model} especificações processador memória";
        // The lookup text is escaped with EscapeDataString before being appended as the search
        // query.
        result.OnlineLookupUrl = "https://www.bing.com/search?q=" + Uri.EscapeDataString(lookup);

        foreach (var row in Query("root\\wmi", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature"))
        {
            if (double.TryParse(Value(row, "CurrentTemperature"), out var raw))
            {
                // The thermal zone reports tenths of a kelvin; for example 3032 gives 303.2 −
                // 273.15 = 30.05 °C. The first reading strictly between 0 and 130 °C is kept and
                // the rest are ignored.
                var celsius = raw / 10d - 273.15;
                if (celsius is > 0 and < 130) { result.CpuTemperatureC = celsius; break; }
            }
        }

        foreach (var row in Query("root\\cimv2", "SELECT DesiredSpeed FROM Win32_Fan"))
        {
            // The first fan reporting a positive DesiredSpeed is taken as the fan speed.
            if (int.TryParse(Value(row, "DesiredSpeed"), out var speed) && speed > 0) { result.FanRpm = speed; break; }
        }
        return result;
    }

    /// <summary>
    /// Picks a display model from the SKU-derived name, system family, product version and firmware
    /// model, in that priority. Usable candidates are cleaned and deduplicated case-insensitively;
    /// the first that looks like a commercial name wins, then the first usable one, then the
    /// placeholder.
    /// </summary>
    internal static string ResolveCommercialModel(
        string firmwareModel,
        string systemFamily,
        string productVersion,
        string sku)
    {
        var fromSku = ExtractFriendlySkuName(sku);
        var ordered = new[] { fromSku, systemFamily, productVersion, firmwareModel }
            .Where(IsUseful)
            .Select(CleanModelName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return ordered.FirstOrDefault(IsFriendlyCommercialName)
            ?? ordered.FirstOrDefault()
            ?? "Não informado";
    }

    /// <summary>
    /// Returns the text after the first "_FM_" marker with underscores turned into spaces, for
    /// example "ABC_FM_Pro_14" gives "Pro 14". With no marker, or nothing after it, an empty string
    /// is returned, which IsUseful later drops.
    /// </summary>
    private static string ExtractFriendlySkuName(string? sku)
    {
        if (!IsUseful(sku)) return "";
        var marker = sku!.IndexOf("_FM_", StringComparison.OrdinalIgnoreCase);
        return marker >= 0 && marker + 4 < sku.Length
            ? sku[(marker + 4)..].Replace('_', ' ')
            : "";
    }

    private static string CleanModelName(string value)
    {
        // Underscores become spaces and whitespace runs collapse to one space, so "Pro__14 "
        // becomes "Pro 14".
        return System.Text.RegularExpressions.Regex.Replace(value.Replace('_', ' ').Trim(), @"\s+", " ");
    }

    private static bool IsFriendlyCommercialName(string value)
    {
        // A commercial name needs at least one letter and more than one word, which rules out bare
        // codes such as "20XW0026US".
        if (!value.Any(char.IsLetter) || !value.Contains(' '))
            return false;
        if (System.Text.RegularExpressions.Regex.IsMatch(value, @"^[A-Z0-9-]{5,20}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            return false;
        // These two are generic firmware fillers that satisfy the checks above yet carry no model
        // information.
        return !value.Equals("System Product Name", StringComparison.OrdinalIgnoreCase)
            && !value.Equals("System Version", StringComparison.OrdinalIgnoreCase);
    }

    private static void DetectMemorySlots(HardwareSnapshot result)
    {
        var arrays = Query("root\\cimv2", "SELECT MemoryDevices, Use FROM Win32_PhysicalMemoryArray");
        // Sums the slot counts of arrays whose Use is "3" or not reported at all; zero means the
        // firmware declared no slots.
        var declaredSlots = arrays
            .Where(x => Value(x, "Use") is "3" or "Não informado")
            .Select(x => int.TryParse(Value(x, "MemoryDevices"), out var value) ? value : 0)
            .Sum();

        var modules = Query("root\\cimv2", "SELECT BankLabel, DeviceLocator, FormFactor, SMBIOSMemoryType, Capacity, Manufacturer, PartNumber, ConfiguredClockSpeed, Speed FROM Win32_PhysicalMemory");
        // Memory frequency is the highest configured or rated speed across all modules, and it
        // stays unset when none parse above zero.
        var speed = modules
            .SelectMany(row => new[] { Value(row, "ConfiguredClockSpeed"), Value(row, "Speed") })
            .Select(value => int.TryParse(value, out var mhz) ? mhz : 0)
            .DefaultIfEmpty(0)
            .Max();
        if (speed > 0) result.MemoryFrequency = $"{speed} MHz";

        var embedded = 0;
        var removable = 0;
        var undescribed = 0;
        foreach (var module in modules)
        {
            var description = $"{Value(module, "BankLabel")} {Value(module, "DeviceLocator")} {Value(module, "PartNumber")}".ToLowerInvariant();
            var formFactor = int.TryParse(Value(module, "FormFactor"), out var ff) ? ff : 0;
            var memoryType = int.TryParse(Value(module, "SMBIOSMemoryType"), out var type) ? type : 0;

            // The embedded test runs first, so a module whose description also mentions "dimm" or
            // "slot" but has an embedded form factor, memory type or keyword counts as embedded,
            // not removable.
            if (formFactor == 9 ||
                new[] { 30, 31, 32, 35, 36, 39 }.Contains(memoryType) ||
                new[] { "onboard", "on board", "system board", "soldered", "integrated", "embedded", "lpddr" }.Any(description.Contains))
            {
                embedded++;
            }
            else if (new[] { 8, 12, 13, 15 }.Contains(formFactor) ||
                     description.Contains("dimm") ||
                     description.Contains("slot"))
            {
                removable++;
            }
            else
            {
                undescribed++;
            }
        }

        result.TotalMemoryDevices = declaredSlots > 0 ? declaredSlots : null;
        result.SolderedMemoryModules = embedded;
        result.UsedUpgradeableMemorySlots = removable;
        // Memory counts as entirely embedded only when at least one module is embedded and none is
        // removable or unclassified.
        result.MemoryEntirelyEmbedded = embedded > 0 && removable == 0 && undescribed == 0;

        if (declaredSlots > 0)
        {
            // With every module classified, upgrade slots are the declared slots minus embedded
            // ones, but never fewer than the removable modules seen; for example 2 declared, 1
            // embedded and 1 removable gives 1 slot and 0 free. With unclassified modules only
            // confirmed removable modules count.
            result.UpgradeableMemorySlots = undescribed == 0 ? Math.Max(removable, declaredSlots - embedded) : removable;
            var freeCount = Math.Max(0, result.UpgradeableMemorySlots!.Value - removable);
            result.MemorySlotDetection = undescribed > 0
                ? $"{removable} banco(s) removível(is) confirmado(s); {undescribed} dispositivo(s) sem classificação do firmware"
                : $"{removable} de {result.UpgradeableMemorySlots} banco(s) de upgrade ocupado(s) · {freeCount} livre(s) · {embedded} memória(s) embutida(s) excluída(s)";
        }
        else
        {
            // Without a declared slot count the slot total stays unknown, and only occupied
            // removable modules can be reported.
            result.UpgradeableMemorySlots = removable > 0 ? removable : null;
            result.MemorySlotDetection = removable > 0
                ? $"{removable} banco(s) removível(is) ocupado(s); total de bancos não exposto pelo firmware"
                : embedded > 0
                    ? $"{embedded} memória(s) embutida(s); nenhum banco removível confirmado"
                    : "Firmware não informou os bancos de memória";
        }
    }

    private static void DetectEmbeddedProcessor(
        HardwareSnapshot result,
        IReadOnlyList<Dictionary<string, object?>> processors)
    {
        // The firmware says the processor is fixed when any socket name mentions BGA, onboard or
        // integrated, or any processor reports upgrade method 6.
        var firmwareEmbedded = processors.Any(row =>
        {
            var socket = Value(row, "SocketDesignation");
            var upgrade = Value(row, "UpgradeMethod");
            return socket.Contains("BGA", StringComparison.OrdinalIgnoreCase) ||
                   socket.Contains("onboard", StringComparison.OrdinalIgnoreCase) ||
                   socket.Contains("integrated", StringComparison.OrdinalIgnoreCase) ||
                   upgrade == "6"; // CPU_SOCKET_UPGRADE_NONE
        });

        var mobileProcessor = IsMobileProcessorName(result.Processor);
        // Notebooks are always treated as embedded; an All in One only when its processor name
        // looks like a mobile part.
        result.ProcessorEmbedded =
            result.DetectedEquipmentKind == EquipmentKind.Notebook ||
            firmwareEmbedded ||
            (result.DetectedEquipmentKind == EquipmentKind.AllInOne && mobileProcessor);

        result.ProcessorEmbeddingDetection =
            result.ProcessorEmbedded
                ? result.DetectedEquipmentKind == EquipmentKind.Notebook
                    ? "Processador móvel integrado à placa (notebook)"
                    : firmwareEmbedded
                        ? "Firmware SMBIOS informa BGA/onboard ou nenhum método de upgrade"
                        : "Processador de linha móvel integrado ao All in One"
                : "Processador removível ou encaixe não confirmado pelo firmware";
    }

    private static bool IsMobileProcessorName(string name)
    {
        if (!IsUseful(name)) return false;
        var normalized = name.ToUpperInvariant();
        // Matches a 3–5 digit model number directly followed by a mobile suffix, for example
        // "I7-1165G7" or "I5-8250U"; the name is uppercased first so the letter suffixes match
        // regardless of case.
        return System.Text.RegularExpressions.Regex.IsMatch(normalized, @"\b\d{3,5}(?:HX|HK|HQ|HS|H|P|U|Y|V|C|G[1-7])(?:\b|\s)");
    }

    private static void DetectEmbeddedStorage(HardwareSnapshot result)
    {
        // Reads the Windows storage namespace rather than Win32_DiskDrive; drives without a
        // BusType yield the placeholder and are kept.
        var drives = Query(
            "root\\Microsoft\\Windows\\Storage",
            "SELECT FriendlyName, Model, BusType, FormFactor, PhysicalLocation FROM MSFT_PhysicalDisk")
            .Where(row => Value(row, "BusType") != "7") // Exclude USB storage.
            .ToList();

        // With no non-USB drives the embedding fields keep their existing values.
        if (drives.Count == 0)
            return;

        var embedded = drives.Count(row =>
        {
            var bus = Value(row, "BusType");
            var form = Value(row, "FormFactor");
            var description = $"{Value(row, "FriendlyName")} {Value(row, "Model")} {Value(row, "PhysicalLocation")}";

            // Storage bus types: 13 = MMC; 19 = UFS.
            return bus is "13" or "19" ||
                   form == "5" ||
                   description.Contains("eMMC", StringComparison.OrdinalIgnoreCase) ||
                   description.Contains("UFS", StringComparison.OrdinalIgnoreCase) ||
                   description.Contains("embedded", StringComparison.OrdinalIgnoreCase) ||
                   description.Contains("onboard", StringComparison.OrdinalIgnoreCase);
        });

        // Storage is entirely embedded only when every remaining drive matched the embedded test.
        result.StorageEntirelyEmbedded = embedded == drives.Count;
        result.StorageEmbeddingDetection = result.StorageEntirelyEmbedded
            ? $"{embedded} armazenamento(s) embutido(s) confirmado(s): eMMC/UFS ou formato Embedded"
            : embedded > 0
                ? $"{embedded} armazenamento(s) embutido(s) e {drives.Count - embedded} removível(is)/não classificado(s)"
                : "Armazenamento removível ou formato não confirmado pelo Windows";
    }

    /// <summary>
    /// Runs one WMI query and copies every property of each row into a case-insensitive dictionary,
    /// disposing each object after copying. Any exception ends the query silently, so callers
    /// receive an empty list, or the rows read before the failure, and must treat missing data as
    /// normal.
    /// </summary>
    private static List<Dictionary<string, object?>> Query(string scope, string query)
    {
        var rows = new List<Dictionary<string, object?>>();
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, query);
            using var results = searcher.Get();
            foreach (var item in results)
            {
                using (item)
                {
                    var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                    foreach (PropertyData property in item.Properties) row[property.Name] = property.Value;
                    rows.Add(row);
                }
            }
        }
        catch { }
        return rows;
    }

    private static void AddNames(List<string> target, IEnumerable<Dictionary<string, object?>> rows)
    {
        foreach (var row in rows)
        {
            var name = Value(row, "Name");
            // Skips blank names and names already present regardless of case; a row without a Name
            // property adds the placeholder text.
            if (!string.IsNullOrWhiteSpace(name) && !target.Contains(name, StringComparer.OrdinalIgnoreCase)) target.Add(name);
        }
    }

    /// <summary>
    /// Returns the trimmed string form of a property, or "Não informado" when the row is null, the
    /// key is missing or the value is null.
    /// </summary>
    private static string Value(Dictionary<string, object?>? row, string key) => row != null && row.TryGetValue(key, out var value) && value != null ? Convert.ToString(value)?.Trim() ?? "" : "Não informado";
    /// <summary>
    /// Array properties yield their elements, a scalar yields a one-element sequence, and a missing
    /// or null property yields an empty sequence.
    /// </summary>
    private static IEnumerable<object> ArrayValues(Dictionary<string, object?>? row, string key) => row != null && row.TryGetValue(key, out var value) && value != null ? (value as Array)?.Cast<object>() ?? [value] : [];
    private static string FirstUseful(params string[] values) => values.FirstOrDefault(IsUseful) ?? "Não informado";

    private static bool IsUseful(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var normalized = value.Trim().ToLowerInvariant();
        // Values are trimmed and lowercased before comparison, so "Default String" and "Unknown"
        // are rejected too; "0" is also treated as no data.
        return normalized is not "não informado" and not "default string" and not "system serial number" and not "to be filled by o.e.m." and not "unknown" and not "none" and not "n/a" and not "0";
    }

    private static EquipmentKind DetectKind(int chassis, string pcSystemType, params object?[] hints)
    {
        // Hints are joined into one lowercase text, which includes the battery flag as "true" or
        // "false".
        var text = string.Join(' ', hints.Select(x => Convert.ToString(x))).ToLowerInvariant();
        // Checks run in a fixed priority: All in One, then mini PC, gamer, notebook and desktop;
        // the first match wins, so an All in One with a battery is never reported as a notebook.
        if (text.Contains("all in one") || text.Contains("all-in-one") || chassis == 13) return EquipmentKind.AllInOne;
        if (text.Contains("mini pc") || text.Contains("mini-pc") || text.Contains("micro pc") || text.Contains("thin client") || text.Contains("tiny")) return EquipmentKind.MiniPc;
        if (text.Contains("gaming") || text.Contains("gamer")) return EquipmentKind.Gamer;
        // Desktop chassis codes are computed first because they veto the battery hint below and
        // decide the desktop case later.
        var desktopChassis = new[] { 3, 4, 5, 6, 7, 15, 16, 23, 24 }.Contains(chassis);
        if (new[] { 8, 9, 10, 11, 12, 14, 18, 21, 30, 31, 32 }.Contains(chassis) ||
            pcSystemType == "2" ||
            hints.LastOrDefault() is true && !desktopChassis) // bateria (ex.: nobreak USB) não faz de um gabinete desktop um notebook
            return EquipmentKind.Notebook;
        // PC system type is checked only after every chassis-based and text-based test has failed.
        if (desktopChassis ||
            pcSystemType is "1" or "3" or "4" or "5")
            return EquipmentKind.Desktop;
        return EquipmentKind.Other;
    }

    private static string ChassisLabel(int chassis) => chassis switch
    {
        3 => "Desktop", 4 => "Low profile", 5 => "Gabinete pizza box", 6 => "Mini tower", 7 => "Tower",
        8 => "Portátil", 9 => "Notebook", 10 => "Notebook", 11 => "Hand held", 12 => "Docking station",
        13 => "All in One", 14 => "Subnotebook", 15 => "Space-saving", 16 => "Lunch box", 17 => "Main system chassis",
        18 => "Expansion chassis", 21 => "Peripheral chassis", 23 => "Rack mount", 24 => "Sealed-case PC",
        30 => "Tablet", 31 => "Conversível", 32 => "Destacável", _ => "Não identificado"
    };

    /// <summary>
    /// Codes without a label are shown as "Estado" followed by the raw code, including the
    /// placeholder when the status is missing.
    /// </summary>
    private static string BatteryStatus(string status) => status switch
    {
        "1" => "Descarregando", "2" => "Conectada à energia", "3" => "Carga completa", "6" => "Carregando",
        "7" => "Carregando (alta)", "8" => "Carregando (baixa)", "9" => "Carregando (crítica)", _ => $"Estado {status}"
    };

    private static string NormalizeOemDescription(string description)
    {
        // Splitting on whitespace with empty entries removed collapses spaces, tabs and line
        // breaks into single spaces.
        var normalized = string.Join(' ', description.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        return normalized.Contains("OEM", StringComparison.OrdinalIgnoreCase)
            ? normalized + " · embutido no firmware"
            : normalized + " · chave OEM/DM embutida no firmware";
    }

    /// <summary>
    /// Matching is case-insensitive substring search, so any device name containing one of these
    /// words passes.
    /// </summary>
    private static bool IsCameraName(string name) => name.Contains("camera", StringComparison.OrdinalIgnoreCase) || name.Contains("webcam", StringComparison.OrdinalIgnoreCase) || name.Contains("USB Video", StringComparison.OrdinalIgnoreCase) || name.Contains("User Facing", StringComparison.OrdinalIgnoreCase);
}
