/*
 * Checks the physical disks and measures one volume's speed. Scan lists drives through WMI's
 * Win32_DiskDrive and, when a smartctl executable can be found, enriches each drive with SMART
 * data parsed from smartctl's JSON output. Any per-drive failure falls back to a WMI-only result.
 * BenchmarkAsync writes and then reads back a temporary 256 MiB file at the volume root, timing
 * each half separately. The JSON helpers at the end walk nested properties by path and return null
 * instead of throwing when a value is missing or has the wrong kind.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Lorvimex.EquipmentTest.Services;

public sealed class StorageDiagnosticService
{
    // FILE_FLAG_NO_BUFFERING: a leitura vem do disco, e não do cache que a gravação acabou de encher.
    private const FileOptions NoBuffering = (FileOptions)0x20000000;

    /// <summary>
    /// Scan blocks on WMI and on external processes, so it is run on the thread pool.
    /// </summary>
    public Task<StorageScanResult> ScanAsync() => Task.Run(Scan);

    /// <summary>
    /// Progress runs from 0 to 50 during the write and from 50 to 100 during the read. Cancellation
    /// throws between chunks, and the temporary file is still removed.
    /// </summary>
    public async Task<DiskSpeedResult> BenchmarkAsync(string volumeRoot, IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        // For example, "D:\data\x" becomes "D:\", so the test file always sits at the root of the
        // volume.
        var root = Path.GetPathRoot(volumeRoot) ?? throw new InvalidOperationException("Volume inválido.");
        // The GUID name, together with FileMode.CreateNew, means two runs never share a file, and
        // an existing file is never overwritten.
        var testPath = Path.Combine(root, $".lorvimex-storage-test-{Guid.NewGuid():N}.tmp");
        var buffer = new byte[4 * 1024 * 1024];
        // Random content keeps the data incompressible, so the timing reflects real transfer.
        Random.Shared.NextBytes(buffer);
        const long totalBytes = 256L * 1024 * 1024;
        var totalWatch = Stopwatch.StartNew();

        try
        {
            var writeWatch = Stopwatch.StartNew();
            await using (var outputStream = new FileStream(
                             testPath, FileMode.CreateNew, FileAccess.Write,
                             FileShare.None, buffer.Length,
                             FileOptions.WriteThrough | FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                // 256 MiB / 4 MiB = 64 chunks. After chunk i the progress is (i+1)*50/64, so the
                // 32nd chunk reports 25.
                var writeChunks = totalBytes / buffer.Length;
                for (var i = 0; i < writeChunks; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await outputStream.WriteAsync(buffer, cancellationToken);
                    progress?.Report((int)((i + 1) * 50 / writeChunks));
                }
                // FlushAsync empties the stream buffer, and Flush(true) asks the OS to commit to
                // the device, so the write time includes that commit.
                await outputStream.FlushAsync(cancellationToken);
                outputStream.Flush(flushToDisk: true);
            }
            writeWatch.Stop();
            // Mebibytes per second; for example, 256 MiB in 3.2 s gives 80. The 0.001 s floor
            // avoids dividing by zero.
            var writeMbps = totalBytes / 1024d / 1024d / Math.Max(0.001, writeWatch.Elapsed.TotalSeconds);

            var readWatch = Stopwatch.StartNew();
            await using (var inputStream = new FileStream(
                             testPath, FileMode.Open, FileAccess.Read, FileShare.Read,
                             buffer.Length, FileOptions.SequentialScan | FileOptions.Asynchronous | NoBuffering))
            {
                long read = 0;
                // The loop stops at 256 MiB or at end of file (count 0). A short file then fails
                // the check below.
                while (read < totalBytes)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var count = await inputStream.ReadAsync(buffer, cancellationToken);
                    if (count == 0) break;
                    read += count;
                    // Halfway through the read, 50 + 128*50/256 reports 75.
                    progress?.Report((int)(50 + read * 50 / totalBytes));
                }
                if (read != totalBytes)
                    throw new IOException($"Leitura incompleta: {read} de {totalBytes} bytes.");
            }
            readWatch.Stop();
            var readMbps = totalBytes / 1024d / 1024d / Math.Max(0.001, readWatch.Elapsed.TotalSeconds);

            totalWatch.Stop();
            // The volume passes only if the write speed is at least 10 and the read speed at least
            // 20 MiB/s.
            return new DiskSpeedResult(root, totalBytes, writeMbps, readMbps,
                totalWatch.Elapsed, writeMbps >= 10 && readMbps >= 20);
        }
        finally { try { if (File.Exists(testPath)) File.Delete(testPath); } catch { } }
    }

    private static StorageScanResult Scan()
    {
        var smartctl = FindSmartCtl();
        var drives = new List<SmartDriveResult>();
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "root\\cimv2", "SELECT Index, DeviceID, Model, SerialNumber, InterfaceType, Size, Status FROM Win32_DiskDrive");
            using var results = searcher.Get();
            foreach (System.Management.ManagementObject d in results)
            {
                // Index is read before the per-drive try so that the catch handler can build the
                // fallback device path from it.
                var index = Convert.ToInt32(d["Index"]);
                // Uma unidade que falha entra como não lida, com o erro, e não interrompe a leitura das seguintes.
                try
                {
                    var device = d["DeviceID"] as string ?? $@"\\.\PhysicalDrive{index}";
                    var model = (d["Model"] as string ?? "Unidade sem nome").Trim();
                    var serial = (d["SerialNumber"] as string ?? "Não informado").Trim();
                    var iface = (d["InterfaceType"] as string ?? "Não informado").Trim();
                    // A missing Size is reported as 0 bytes.
                    var size = d["Size"] == null ? 0 : Convert.ToInt64(d["Size"]);
                    var wmiOk = string.Equals(Convert.ToString(d["Status"]), "OK", StringComparison.OrdinalIgnoreCase);
                    // When smartctl is absent or ReadSmart returns null, the drive is built from
                    // WMI alone, with SmartRead false and every SMART counter null.
                    var rich = smartctl == null ? null : ReadSmart(smartctl, index, device, model, serial, iface, size);
                    drives.Add(rich ?? new SmartDriveResult(index, device, model, serial, iface, size,
                        wmiOk, false, null, null, null, null, null, null,
                        wmiOk ? "WMI reporta OK; SMART detalhado indisponível" : $"WMI reporta {d["Status"] ?? "estado desconhecido"}"));
                }
                catch (Exception ex)
                {
                    drives.Add(new SmartDriveResult(index, $@"\\.\PhysicalDrive{index}", "Unidade sem nome", "Não informado", "Não informado", 0,
                        false, false, null, null, null, null, null, null, "Falha ao ler a unidade: " + ex.Message));
                }
                finally { d.Dispose(); }
            }
        }
        catch { }
        return new StorageScanResult(drives.OrderBy(x => x.Index).ToList(), smartctl != null,
            smartctl == null ? "smartctl não encontrado; usando WMI/SMART do Windows" : "smartctl: " + smartctl);
    }

    /// <summary>
    /// Runs smartctl with "-a -j /dev/pdN" and parses its JSON. Values found there replace the WMI
    /// model, serial, interface and size. Returns null on timeout, on any exception, or when no
    /// SMART verdict was read.
    /// </summary>
    private static SmartDriveResult? ReadSmart(string executable, int index, string device, string model,
        string serial, string iface, long size)
    {
        try
        {
            var startInfo = new ProcessStartInfo(executable, $"-a -j /dev/pd{index}")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
            };
            using var process = Process.Start(startInfo);
            if (process == null) return null;
            // Reading stdout starts before the wait, so a full output pipe cannot stall the child
            // while it is being waited on.
            var output = process.StandardOutput.ReadToEndAsync();
            process.WaitForExit(15000);
            // After 15 s the whole process tree is killed and the drive falls back to WMI.
            if (!process.HasExited) { process.Kill(entireProcessTree: true); return null; }
            using var doc = JsonDocument.Parse(output.Result);
            var root = doc.RootElement;
            model = Text(root, "model_name") ?? Text(root, "model_family") ?? model;
            serial = Text(root, "serial_number") ?? serial;
            iface = Text(root, "device", "protocol") ?? iface;
            size = Integer(root, "user_capacity", "bytes") ?? size;
            var passed = Boolean(root, "smart_status", "passed");
            var temperature = ToInt(Integer(root, "temperature", "current"));
            var hours = Integer(root, "power_on_time", "hours");
            var reallocated = AtaAttribute(root, 5);
            var pending = AtaAttribute(root, 197);
            // ATA attributes 5, 197 and 198 are read from their raw values. Attribute 198 falls
            // back to the NVMe media_errors count when the ATA table lacks it.
            var uncorrectable = AtaAttribute(root, 198) ?? Integer(root, "nvme_smart_health_information_log", "media_errors");
            var percentageUsed = ToInt(Integer(root, "nvme_smart_health_information_log", "percentage_used"));
            var critical = Integer(root, "nvme_smart_health_information_log", "critical_warning") ?? 0;
            if (passed is null && critical == 0) return null; // smartctl não leu o SMART (ex.: sem elevação): fica o resultado do WMI
            var alerts = new List<string>();
            if (passed == false) alerts.Add("SMART reprovado");
            if (critical != 0) alerts.Add($"NVMe critical warning {critical}");
            if ((reallocated ?? 0) > 0) alerts.Add($"{reallocated} realocados");
            if ((pending ?? 0) > 0) alerts.Add($"{pending} pendentes");
            if ((uncorrectable ?? 0) > 0) alerts.Add($"{uncorrectable} não corrigíveis/media errors");
            if (temperature >= 80) alerts.Add($"temperatura {temperature} °C");
            // Reallocated sectors and temperature only add alerts and do not affect ok. For
            // example, 12 reallocated and 0 pending gives Healthy true with detail "12
            // realocados".
            var ok = passed != false && critical == 0 && (pending ?? 0) == 0 && (uncorrectable ?? 0) == 0;
            var detail = alerts.Count == 0 ? "SMART sem alertas críticos" : string.Join(" · ", alerts);
            return new SmartDriveResult(index, device, model, serial, iface, size, ok, true, temperature,
                hours, reallocated, pending, uncorrectable, percentageUsed, detail);
        }
        catch { return null; }
    }

    /// <summary>
    /// Search order: the Tools folder beside the app, then the 64-bit and 32-bit Program Files
    /// smartmontools folders, then each PATH entry with surrounding quotes trimmed.
    /// </summary>
    private static string? FindSmartCtl()
    {
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Tools", "smartctl.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "smartmontools", "bin", "smartctl.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "smartmontools", "bin", "smartctl.exe")
        };
        var found = candidates.FirstOrDefault(File.Exists);
        if (found != null) return found;
        return (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => Path.Combine(x.Trim('"'), "smartctl.exe")).FirstOrDefault(File.Exists);
    }

    private static string? Text(JsonElement root, params string[] path)
        => TryGet(root, path, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static bool? Boolean(JsonElement root, params string[] path)
        => TryGet(root, path, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;
    private static long? Integer(JsonElement root, params string[] path)
    {
        if (!TryGet(root, path, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) return n;
        // Numeric strings are accepted too. A fractional or out-of-range number yields null.
        return v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out n) ? n : null;
    }
    /// <summary>
    /// Scans ata_smart_attributes.table for the entry whose id matches, and returns that entry's
    /// raw.value. Returns null if there is no table or no match.
    /// </summary>
    private static long? AtaAttribute(JsonElement root, int id)
    {
        if (!TryGet(root, new[] { "ata_smart_attributes", "table" }, out var table) || table.ValueKind != JsonValueKind.Array) return null;
        foreach (var item in table.EnumerateArray())
        {
            if (Integer(item, "id") == id) return Integer(item, "raw", "value");
        }
        return null;
    }
    /// <summary>
    /// Fails as soon as any step is not an object or lacks the property. An empty path returns the
    /// root itself.
    /// </summary>
    private static bool TryGet(JsonElement root, string[] path, out JsonElement value)
    {
        value = root;
        foreach (var p in path)
        {
            if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(p, out value)) return false;
        }
        return true;
    }
    /// <summary>
    /// Clamps instead of overflowing; for example, 5,000,000,000 becomes int.MaxValue.
    /// </summary>
    private static int? ToInt(long? value) => value == null ? null : (int)Math.Clamp(value.Value, int.MinValue, int.MaxValue);
}

public sealed record StorageScanResult(IReadOnlyList<SmartDriveResult> Drives, bool SmartCtlAvailable, string SmartCtlStatus)
{
    /// <summary>
    /// Healthy requires at least one drive, so an empty scan never counts as healthy.
    /// </summary>
    public bool Healthy => Drives.Count > 0 && Drives.All(x => x.Healthy);
}

public sealed record SmartDriveResult(
    int Index,
    string DeviceId,
    string Model,
    string SerialNumber,
    string Interface,
    long SizeBytes,
    bool Healthy,
    bool SmartRead,
    int? TemperatureC,
    long? PowerOnHours,
    long? ReallocatedSectors,
    long? PendingSectors,
    long? UncorrectableErrors,
    int? PercentageUsed,
    string Detail);

/// <summary>
/// WriteMbps and ReadMbps hold mebibytes per second, as computed in BenchmarkAsync.
/// </summary>
public sealed record DiskSpeedResult(string Root, long TestBytes, double WriteMbps, double ReadMbps, TimeSpan Duration, bool Healthy);
