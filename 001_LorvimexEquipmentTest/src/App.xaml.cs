/*
 * Starts the program in one of three modes chosen from command-line arguments. The uninstall
 * cleanup mode removes the per-user autorun entry, the local data folders and the registry
 * settings. The calibration mode prints sample labels to the configured printer without opening a
 * window. Otherwise the main window opens and a bundled print agent is launched. Both headless
 * modes end through Shutdown with exit code 0 on success and 1 on failure, so the calling process
 * can read the outcome.
 */
using System.Windows;

namespace Lorvimex.EquipmentTest;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Cleanup is checked first and returns before base.OnStartup, so no window is created and
        // it wins over a calibration argument given at the same time.
        if (e.Args.Any(x => string.Equals(x, "--uninstall-cleanup", StringComparison.OrdinalIgnoreCase)))
        {
            var cleanupOk = RunUninstallCleanup();
            Shutdown(cleanupOk ? 0 : 1);
            return;
        }

        var calibrationArg = e.Args.FirstOrDefault(x => x.StartsWith("--print-calibration=", StringComparison.OrdinalIgnoreCase));
        if (calibrationArg is not null)
        {
            base.OnStartup(e);
            var calibrationOk = RunPrintCalibration(calibrationArg);
            Shutdown(calibrationOk ? 0 : 1);
            return;
        }

        base.OnStartup(e);
        MainWindow = new MainWindow();
        MainWindow.Show();
        // The agent is launched only after the window is shown, and its failures are swallowed so
        // they never affect the running window.
        StartBundledPrintAgent();
    }

    private static void StartBundledPrintAgent()
    {
        try
        {
            var agentExe = System.IO.Path.Combine(AppContext.BaseDirectory, "PrintAgent", "Lorvimex.PrintAgent.exe");
            // A missing agent executable is skipped without any message.
            if (System.IO.File.Exists(agentExe))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(agentExe, "--startup")
                {
                    UseShellExecute = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                });
            }
        }
        catch
        {
        }
    }

    private static bool RunPrintCalibration(string argument)
    {
        // The copy count is the text after the first '='. For example, --print-calibration=3 gives
        // 3 copies, while 0, 101 or a non-numeric value returns false before anything is printed.
        if (!int.TryParse(argument[(argument.IndexOf('=') + 1)..], out var copies) || copies is < 1 or > 100)
        {
            return false;
        }

        try
        {
            var settings = new Services.SettingsService().Load();
            var printerName = Services.PrinterService.ResolvePrinterName(settings.DefaultPrinterName);
            // The label uses fixed sample values. The model text embeds the configured label size,
            // where the 0.### format drops trailing zeros: a size of 62 by 29.5 becomes
            // "Calibração 62x29.5mm".
            var sample = new Models.EquipmentLabelData(
                EquipmentId: "LORVIMEX-TESTE-001",
                SerialNumber: "TESTE-L42",
                Manufacturer: "Dell",
                Model: $"Calibração {settings.LabelWidthMm:0.###}x{settings.LabelHeightMm:0.###}mm",
                Processor: "Intel Core i5-1145G7",
                Memory: "16 GB DDR4",
                Storage: "SSD 512 GB NVMe",
                Technician: string.IsNullOrWhiteSpace(settings.TechnicianName) ? "Técnico Exemplo" : settings.TechnicianName,
                Result: "TESTE",
                CompletedAt: DateTime.Now,
                LookupUrl: settings.PortalBaseUrl.TrimEnd('/') + "/teste-impressora");

            Services.PrinterService.PrintLabels(printerName, settings, sample, copies);
            return true;
        }
        catch (Exception ex)
        {
            // A failure to write the log is swallowed too, so the method still returns false.
            try
            {
                var logFolder = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Lorvimex",
                    "EquipmentTest");
                System.IO.Directory.CreateDirectory(logFolder);
                // Each failure overwrites the previous log, so only the latest exception is kept.
                System.IO.File.WriteAllText(
                    System.IO.Path.Combine(logFolder, "calibration-error.log"),
                    ex.ToString());
            }
            catch
            {
            }

            return false;
        }
    }

    private static bool RunUninstallCleanup()
    {
        // Every step runs even after an earlier one fails, and ok records whether all of them
        // succeeded.
        var ok = true;

        try
        {
            using var runKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                "Software\\Microsoft\\Windows\\CurrentVersion\\Run",
                writable: true);
            // A missing Run key or a missing value is not treated as an error.
            runKey?.DeleteValue("Lorvimex Equipment-Test", throwOnMissingValue: false);
        }
        catch
        {
            ok = false;
        }

        ok &= DeleteTree(System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Lorvimex",
            "EquipmentTest"));

        // Passing false keeps the Documents folder itself from being removed when it ends up
        // empty.
        ok &= DeleteTree(System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Lorvimex Equipment-Test"), deleteEmptyParent: false);

        try
        {
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(
                "Software\\LORVIMEX\\EquipmentTest",
                throwOnMissingSubKey: false);
        }
        catch
        {
            ok = false;
        }

        return ok;
    }

    /// <summary>
    /// Deletes the folder recursively if it exists, then removes its parent when that parent is
    /// empty. Any exception makes the result false instead of propagating.
    /// </summary>
    private static bool DeleteTree(string? path, bool deleteEmptyParent = true)
    {
        try
        {
            if (System.IO.Directory.Exists(path))
            {
                System.IO.Directory.Delete(path, recursive: true);
            }

            var parent = System.IO.Directory.GetParent(path!);
            if (deleteEmptyParent && parent is { Exists: true } && !parent.EnumerateFileSystemInfos().Any())
            {
                parent.Delete();
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}
