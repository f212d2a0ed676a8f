using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Printing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lorvimex.PrintAgent;

public static class PrinterEngine
{
    /// <summary>
    /// WPF units are 1/96 inch, so one millimeter is 96/25.4 ≈ 3.78 DIP; every label, page and
    /// margin size in millimeters goes through this factor.
    /// </summary>
    private const double DipPerMm = 96.0 / 25.4;
    /// <summary>
    /// Printer resolution as 8 dots per millimeter, so 100 mm becomes 800 dots; RenderMonochrome
    /// renders at 203 DPI (203/25.4 ≈ 8), which keeps DIP layout and dot counts in step.
    /// </summary>
    private const double DotsPerMm = 8.0; // 203 dpi
    /// <summary>
    /// Printer names already calibrated in this process, compared case-insensitively; only
    /// EnsureCalibrated reads or changes it, and only while holding CalibrationSync.
    /// </summary>
    private static readonly HashSet<string> CalibratedPrinters = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object CalibrationSync = new();

    /// <summary>
    /// Keys are the profile identifiers stored in settings and values are display text; only the
    /// first two keys count as raw-capable in SupportsRawEpl.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Profiles = new Dictionary<string, string>
    {
        ["elgin_l42"] = "Elgin L42 PRO FULL · EPL direto",
        ["zebra_zd421"] = "Zebra ZD421 · EPL direto",
        ["argox_os214plus"] = "Argox OS-214 Plus · driver Windows",
        ["tsc_te200"] = "TSC TE200 · driver Windows",
    };

    /// <summary>
    /// Chooses between raw EPL and driver printing for defect labels; any other key, including an
    /// unknown or empty one, falls to the driver path.
    /// </summary>
    public static bool SupportsRawEpl(string key) => key is "elgin_l42" or "zebra_zd421";

    /// <summary>
    /// Builds the union of two independent sources, deduplicated case-insensitively and sorted by
    /// current culture; each source swallows its own exceptions, so one source can fail while the
    /// other still contributes, and if both fail the list is empty.
    /// </summary>
    public static IReadOnlyList<string> GetInstalledPrinters()
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using var server = new LocalPrintServer();
            // Enumerates local queues and connections to shared queues on the local print server.
            foreach (var queue in server.GetPrintQueues(new[]
            {
                EnumeratedPrintQueueTypes.Local,
                EnumeratedPrintQueueTypes.Connections,
            }))
            {
                // Disposes each enumerated queue right after its name is read; none of them is
                // kept.
                using (queue)
                {
                    // FullName is preferred and Name is used only when FullName is blank;
                    // ValidatePrinter later compares names against this list.
                    var name = string.IsNullOrWhiteSpace(queue.FullName) ? queue.Name : queue.FullName;
                    if (!string.IsNullOrWhiteSpace(name)) result.Add(name.Trim());
                }
            }
        }
        catch
        {
        }

        try
        {
            // WMI second source; names the first source already added are ignored by the
            // case-insensitive set.
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_Printer");
            using var printers = searcher.Get();
            foreach (var printer in printers)
            {
                var name = Convert.ToString(printer["Name"])?.Trim();
                if (!string.IsNullOrWhiteSpace(name)) result.Add(name!);
            }
        }
        catch
        {
        }

        // Sorted for display: "b" and "B" compare equal here, but the set already kept only one of
        // them.
        return result.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Procura entre os dispositivos do Windows uma impressora de um dos perfis suportados.
    /// </summary>
    public static ConnectedPrinterMatch? DetectConnectedSupportedPrinter()
    {
        // Walks Plug and Play device names in WMI order and returns the first device whose
        // upper-cased name contains any model substring, paired with its trimmed original name;
        // within one device the checks run in the order written, so the first matching substring
        // decides the profile. A WMI failure returns null, the same result as finding no match.
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT Name,Status FROM Win32_PnPEntity WHERE Name IS NOT NULL");
            using var devices = searcher.Get();
            foreach (var item in devices)
            {
                var name = Convert.ToString(item["Name"])?.Trim() ?? "";
                // Upper-casing with the invariant culture makes every substring test
                // case-insensitive; one model accepts both its hyphenated and unhyphenated
                // spelling.
                var upper = name.ToUpperInvariant();
                if (upper.Contains("L42")) return new("elgin_l42", name);
                if (upper.Contains("ZD421")) return new("zebra_zd421", name);
                if (upper.Contains("OS-214") || upper.Contains("OS214")) return new("argox_os214plus", name);
                if (upper.Contains("TE200")) return new("tsc_te200", name);
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// QA visual sem hardware: renderiza os rótulos que vão ao agente e os converte
    /// para os mesmos bitmaps 1 bit por pixel preto/branco enviados ao spool/TCP.
    /// </summary>
    public static void RenderMockups(string outputDirectory)
    {
        // Creates the folder if needed (an existing folder is fine) and writes five PNGs from
        // constant sample values; every image goes through the same RenderMonochrome step as real
        // jobs, so the previews show the thresholded 1-bit result.
        Directory.CreateDirectory(outputDirectory);
        const string equipmentId = "EQ-04281";
        const string serial = "PF3K9X21";
        const string manufacturer = "Lenovo";
        const string model = "ThinkPad E14 Gen 4";
        const string category = "Notebook";
        const string lot = "LOTE JULHO 2026";
        const string cpu = "Intel Core i5-1235U @ 1.30 GHz";
        const string memory = "16 GB DDR4";
        const string storage = "SSD NVMe 512 GB";
        const string gpu = "Intel Iris Xe";
        const string technician = "Marina Costa";
        // Formatted day-first; CompactDate re-parses it with the current culture, and if that
        // parse fails it keeps the first 16 characters, which drop only the seconds.
        var printedAt = new DateTime(2026, 7, 23, 11, 27, 14).ToString("dd/MM/yyyy HH:mm:ss");
        const string url = "https://equipamentos.example/?page=equipamento&code=EQ-04281";
        // Runtime turns 135 minutes into "2h15" on both asset label layouts.
        const int runtimeMinutes = 135;
        // Exactly four defects, the 100x75 defect label's limit, so its footer shows the
        // full-record text instead of a "+N" overflow count.
        var defects = new List<DefectItem>
        {
            new("Tela · manchas no painel", "Substituição recomendada"),
            new("Teclado · teclas ausentes", "Recuperável comprando peça"),
            new("Bateria · sem autonomia", "Troca obrigatória"),
            new("Porta HDMI · sem sinal", "Reparo eletrônico"),
        };
        var label = new DefectLabelData(equipmentId, serial, manufacturer, model, category, lot, cpu, memory, storage, gpu, technician, printedAt, url, defects, runtimeMinutes, "", "", "");
        // Pixel sizes equal the label sizes at 8 dots/mm: 100×75 mm gives 800×600 and 34×21.5 mm
        // gives 272×172; all widths are multiples of 8, as RenderMonochrome requires.
        SaveMockup(CreateAssetLabel75(label, 1), 800, 600, Path.Combine(outputDirectory, "patrimonial-100x75.png"));
        SaveMockup(CreateAssetLabel(label, 1), 272, 172, Path.Combine(outputDirectory, "patrimonial-34x21-5.png"));
        SaveMockup(CreateDefectLabel75(label), 800, 600, Path.Combine(outputDirectory, "defeitos-100x75.png"));
        // The with-expression copies the record, swaps in monitor fields and blanks the computer
        // specs; CreateAssetLabel then takes its Monitor branch (category is compared
        // case-insensitively), and the null runtime hides the battery line.
        var monitorLabel = label with
        {
            EquipmentId = "EQ-MN001",
            SerialNumber = "CN0MNT001",
            Manufacturer = "Dell",
            Model = "P2219H",
            Category = "Monitor",
            Processor = "",
            Memory = "",
            Storage = "",
            Gpu = "",
            BatteryRuntimeMinutes = null,
            ScreenSize = "21,5 pol.",
            ScreenResolution = "1920 × 1080",
            MonitorInputs = "HDMI, DisplayPort, VGA",
            LookupUrl = "https://equipamentos.example/?page=equipamento&code=EQ-MN001",
        };
        SaveMockup(CreateAssetLabel(monitorLabel, 1), 272, 172, Path.Combine(outputDirectory, "monitor-34x21-5.png"));
        // The batch preview page uses AgentSettings' default layout values for page size, columns,
        // margins and gap.
        var settings = new AgentSettings();
        var batch = new[]
        {
            monitorLabel,
            monitorLabel with{EquipmentId="EQ-MN002",SerialNumber="CN0MNT002",LookupUrl="https://equipamentos.example/?page=equipamento&code=EQ-MN002"},
            monitorLabel with{EquipmentId="EQ-MN003",SerialNumber="CN0MNT003",LookupUrl="https://equipamentos.example/?page=equipamento&code=EQ-MN003"},
        };
        // An 840×200 render target at 8 dots/mm covers 105×25 mm; the page is laid out at its
        // settings size, and RenderMonochrome only keeps what falls inside the target.
        SaveMockup(CreateAssetPage(settings, batch), 840, 200, Path.Combine(outputDirectory, "monitores-lote-3-etiquetas.png"));
    }

    public static void Print(AgentSettings settings, AgentPrintJob job)
    {
        if (job.Profile == "1")
        {
            ValidatePrinter(settings.AssetPrinterName, "patrimonial", true);
            if (settings.AssetPrinterName.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase)) PrintAssetRaw(settings, job);
            else PrintAssetWithDriver(settings, job);
            return;
        }
        ValidatePrinter(settings.PrinterName, "de caixa / defeitos", SupportsRawEpl(settings.PrinterProfileKey));
        if (SupportsRawEpl(settings.PrinterProfileKey)) PrintRawEpl(settings, job);
        else PrintDefectWithDriver(settings, job);
    }

    private static void ValidatePrinter(string printer, string purpose, bool allowNetwork)
    {
        if (string.IsNullOrWhiteSpace(printer)) throw new InvalidOperationException("Selecione a impressora " + purpose + ".");
        if (printer.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase))
        {
            if (!allowNetwork) throw new InvalidOperationException("A impressora " + purpose + " precisa de uma fila instalada no Windows.");
            return;
        }
        // A UNC name is checked by opening the remote queue: FindQueue throws on a malformed path
        // or missing queue, and Refresh re-reads its properties from the server. Any other name
        // must appear in GetInstalledPrinters.
        if (printer.StartsWith(@"\\", StringComparison.Ordinal))
        {
            using var q = FindQueue(printer);
            q.Refresh();
        }
        else if (!GetInstalledPrinters().Contains(printer, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("A fila da impressora " + purpose + " não está instalada no Windows.");
    }

    private static void PrintRawEpl(AgentSettings settings, AgentPrintJob job)
    {
        // A job id of 0 forces calibration even when this printer was already calibrated in this
        // process; otherwise only the first raw job per printer calibrates.
        EnsureCalibrated(settings.PrinterName, job.Id == 0, "caixa / defeitos");
        // Millimeters become dots, for example 100×150 mm gives 800×1200 dots.
        int labelW = Dots(settings.DefectLabelWidthMm), labelH = Dots(settings.DefectLabelHeightMm);
        // The bitmap width is rounded up to whole bytes (33.5 mm → 268 dots → 272), and the page
        // width sent with q is never narrower than the bitmap.
        int w = ByteAligned(labelW), pageW = Math.Max(w, Dots(settings.DefectPageWidthMm));
        int left = Dots(settings.DefectMarginLeftMm), top = Dots(settings.DefectMarginTopMm);
        // Any format string other than "100x75" gets the 100×150 layout.
        var visual = settings.DefectFormat == "100x75" ? CreateDefectLabel75(job.Label) : CreateDefectLabel(job.Label);
        // The configured size replaces the factory's fixed size before layout; the render target
        // is still w×labelH dots, so content beyond it is cut off.
        visual.Width = settings.DefectLabelWidthMm * DipPerMm; visual.Height = settings.DefectLabelHeightMm * DipPerMm;
        // Rotation is done by the pixel loop inside RenderMonochrome, not by a WPF transform.
        byte[] bitmap = RenderMonochrome(visual, w, labelH, settings.Rotate180);
        // Equals RenderMonochrome's row length, because both derive it from the same byte-aligned
        // width w.
        int bytesPerRow = w / 8;
        using var ms = new MemoryStream();
        // N clears the printer's image buffer and q sets the print width in dots; both must come
        // before the graphic command.
        Write(ms, "N\r\n"); Write(ms, $"q{pageW}\r\n");
        // The Q command sets label length and sensor handling from the sensor mode; see
        // LengthCommand.
        Write(ms, LengthCommand(settings.SensorMode, settings.GapOrMarkMm, settings.SensorOffsetMm, labelH));
        // GW takes position, bytes per row and row count, and the binary bitmap follows directly
        // after the comma with no separator.
        Write(ms, $"GW{left},{top},{bytesPerRow},{labelH},"); ms.Write(bitmap);
        // The copy count is clamped, so 0 prints once and 25 prints ten times; the leading CRLF
        // ends the binary block before the P command.
        Write(ms, $"\r\nP{Math.Clamp(job.Copies, 1, 10)},1\r\n");
        string type = settings.DefectFormat == "100x75" ? "100x75" : "100x150";
        // The name only labels the spooler document; on a TCP address it is ignored.
        SendRaw(settings.PrinterName, ms.ToArray(), "LORVIMEX · " + job.Label.EquipmentId + " · " + type);
    }

    private static void PrintDefectWithDriver(AgentSettings settings, AgentPrintJob job)
    {
        // The queue is disposed when the method returns, after PrintDocument has submitted the
        // job.
        using var queue = FindQueue(settings.PrinterName);
        // Page size and label size are separate settings, so a label can sit at a margin on larger
        // media.
        double pageWdip = settings.DefectPageWidthMm * DipPerMm, pageHdip = settings.DefectPageHeightMm * DipPerMm;
        var document = new FixedDocument { DocumentPaginator = { PageSize = new Size(pageWdip, pageHdip) } };
        var page = new FixedPage { Width = pageWdip, Height = pageHdip, Background = Brushes.White };
        var label = settings.DefectFormat == "100x75" ? CreateDefectLabel75(job.Label) : CreateDefectLabel(job.Label);
        label.Width = settings.DefectLabelWidthMm * DipPerMm; label.Height = settings.DefectLabelHeightMm * DipPerMm;
        // Rotating around the center keeps the label in its layout slot, so the margins still
        // apply unchanged; the raw path gets the same flip from RenderMonochrome.
        if (settings.Rotate180) { label.RenderTransformOrigin = new Point(.5, .5); label.RenderTransform = new RotateTransform(180); }
        FixedPage.SetLeft(label, settings.DefectMarginLeftMm * DipPerMm);
        FixedPage.SetTop(label, settings.DefectMarginTopMm * DipPerMm);
        page.Children.Add(label); document.Pages.Add(new PageContent { Child = page });
        string type = settings.DefectFormat == "100x75" ? "100x75" : "100x150";
        // Copies go into the print ticket's CopyCount instead of being added as duplicate pages.
        PrintDocument(queue, document, pageWdip, pageHdip, "LORVIMEX · " + job.Label.EquipmentId + " · " + type, Math.Clamp(job.Copies, 1, 10));
    }

    private static void PrintAssetWithDriver(AgentSettings settings, AgentPrintJob job)
    {
        using var queue = FindQueue(settings.AssetPrinterName);
        double pageWdip = settings.AssetPageWidthMm * DipPerMm, pageHdip = settings.AssetPageHeightMm * DipPerMm;
        var document = new FixedDocument { DocumentPaginator = { PageSize = new Size(pageWdip, pageHdip) } };
        // Any format other than "100x75" uses the compact 34×21.5 layout.
        bool compact = settings.AssetFormat != "100x75";
        var labels = AssetLabels(job);
        // Compact labels are laid side by side, AssetColumns per page and at least one; 100x75
        // labels go one per page. For example, five labels in two columns make pages of 2, 2 and
        // 1.
        int perPage = compact ? Math.Max(1, settings.AssetColumns) : 1;
        foreach (var chunk in labels.Chunk(perPage))
            document.Pages.Add(new PageContent { Child = CreateAssetPage(settings, chunk) });
        // One copy, because AssetLabels already turned the copy count into repeated labels.
        PrintDocument(queue, document, pageWdip, pageHdip, "LORVIMEX · " + job.Label.EquipmentId + " · Patrimonial", 1);
    }

    private static void PrintAssetRaw(AgentSettings settings, AgentPrintJob job)
    {
        EnsureCalibrated(settings.AssetPrinterName, job.Id == 0, "patrimonial");
        bool compact = settings.AssetFormat != "100x75";
        // The whole page is rasterized, so its width is rounded up to whole bytes and its height
        // stays in exact dots.
        int pageW = ByteAligned(Dots(settings.AssetPageWidthMm)), pageH = Dots(settings.AssetPageHeightMm);
        var labels = AssetLabels(job);
        int perPage = compact ? Math.Max(1, settings.AssetColumns) : 1;
        int pageNo = 0;
        // Each page is its own raw job (one spooler document or TCP connection), with a full N…P1
        // command sequence and a page number in its name.
        foreach (var chunk in labels.Chunk(perPage))
        {
            pageNo++;
            var canvas = CreateAssetPage(settings, chunk);
            byte[] bitmap = RenderMonochrome(canvas, pageW, pageH, false); // CreateAssetPage já gira cada etiqueta; girar a página desfaria o giro
            using var ms = new MemoryStream();
            Write(ms, "N\r\n"); Write(ms, $"q{pageW}\r\n");
            Write(ms, LengthCommand(settings.AssetSensorMode, settings.AssetGapOrMarkMm, settings.AssetSensorOffsetMm, pageH));
            // Drawn at 0,0 because CreateAssetPage already placed each label at its margin inside
            // the page canvas.
            Write(ms, $"GW0,0,{pageW / 8},{pageH},"); ms.Write(bitmap);
            // One print per page, since copies were already expanded into repeated labels.
            Write(ms, "\r\nP1,1\r\n");
            string type = compact ? "34x21,5" : "100x75";
            SendRaw(settings.AssetPrinterName, ms.ToArray(), $"LORVIMEX · {job.Label.EquipmentId} · Patrimonial {type} · página {pageNo}");
        }
    }

    private static IReadOnlyList<DefectLabelData> AssetLabels(AgentPrintJob job)
    {
        // An explicit batch wins, and its own count ignores Copies.
        if (job.Labels is { Count: > 0 }) return job.Labels;
        // Otherwise the single label repeats Copies times, clamped to 1..10; every entry refers to
        // the same record instance.
        var count = Math.Clamp(job.Copies, 1, 10);
        return Enumerable.Repeat(job.Label, count).ToList();
    }

    /// <summary>
    /// Lays the given labels in one row on a white page of the configured asset size, all at the
    /// same top margin, each using the asset format, font scale and optional 180° rotation.
    /// </summary>
    private static FixedPage CreateAssetPage(AgentSettings settings, IReadOnlyList<DefectLabelData> labels)
    {
        var page = new FixedPage
        {
            Width = settings.AssetPageWidthMm * DipPerMm,
            Height = settings.AssetPageHeightMm * DipPerMm,
            Background = Brushes.White,
        };
        for (int index = 0; index < labels.Count; index++)
        {
            var label = settings.AssetFormat == "100x75"
                ? CreateAssetLabel75(labels[index], settings.AssetFontScale)
                : CreateAssetLabel(labels[index], settings.AssetFontScale);
            label.Width = settings.AssetLabelWidthMm * DipPerMm;
            label.Height = settings.AssetLabelHeightMm * DipPerMm;
            if (settings.AssetRotate180)
            {
                label.RenderTransformOrigin = new Point(.5, .5);
                label.RenderTransform = new RotateTransform(180);
            }
            // Each label moves right by one label width plus the gap: with a 2 mm margin, 34 mm
            // labels and a 3 mm gap, lefts are 2, 39 and 76 mm.
            double leftMm = settings.AssetMarginLeftMm + index * (settings.AssetLabelWidthMm + settings.AssetHorizontalGapMm);
            FixedPage.SetLeft(label, leftMm * DipPerMm);
            FixedPage.SetTop(label, settings.AssetMarginTopMm * DipPerMm);
            page.Children.Add(label);
        }
        return page;
    }

    private static void EnsureCalibrated(string printer, bool force, string purpose)
    {
        bool first;
        // Add returns true only the first time a name is seen, so the printer is marked before the
        // command is sent.
        lock (CalibrationSync) first = CalibratedPrinters.Add(printer);
        if (!force && !first) return;
        AgentLog.Write("Calibrando o sensor da impressora " + purpose + ": " + printer, null);
        // The calibration command goes through SendRaw like any job; on failure the exception is
        // rethrown and the current job fails too.
        try { SendRaw(printer, Encoding.ASCII.GetBytes("xa\r\n"), "LORVIMEX · Calibração automática · " + purpose); }
        catch { lock (CalibrationSync) CalibratedPrinters.Remove(printer); throw; } // o próximo trabalho tenta calibrar de novo
        // Blocks the calling thread six seconds to give the printer time to finish calibrating
        // before the job data arrives.
        Thread.Sleep(6000);
    }

    private static PrintQueue FindQueue(string printerName)
    {
        if (printerName.StartsWith(@"\\", StringComparison.Ordinal))
        {
            // "\\srv\q" trims to "srv\q" and splits into two parts; a deeper path such as
            // "\\srv\share\q" has three parts and is rejected.
            var parts = printerName.Trim('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) throw new InvalidOperationException("Caminho de rede inválido. Use \\\\computador\\impressora.");
            // The server object is disposed on return; the returned queue belongs to the caller,
            // and both callers dispose it with using.
            using var server = new PrintServer(@"\\" + parts[0]);
            return server.GetPrintQueue(parts[1]);
        }
        using var local = new LocalPrintServer();
        var queues = local.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections }).ToList();
        // Matches FullName or Name case-insensitively, and the first match in enumeration order
        // wins.
        var queue = queues.FirstOrDefault(q => string.Equals(q.FullName, printerName, StringComparison.OrdinalIgnoreCase) || string.Equals(q.Name, printerName, StringComparison.OrdinalIgnoreCase));
        // Disposes every queue except the match, which goes back to the caller undisposed.
        foreach (var other in queues.Where(q => q != queue)) other.Dispose();
        return queue ?? throw new InvalidOperationException("Fila do Windows não encontrada.");
    }

    private static void PrintDocument(PrintQueue queue, FixedDocument document, double width, double height, string name, int copies)
    {
        var dialog = new System.Windows.Controls.PrintDialog { PrintQueue = queue };
        // PageMediaSize takes 1/96-inch units, so the DIP sizes pass straight through; orientation
        // and copy count are requested here too.
        var ticket = new PrintTicket { PageMediaSize = new PageMediaSize(width, height), PageOrientation = PageOrientation.Portrait, CopyCount = copies };
        // The base ticket is the queue's user ticket, then its default ticket, then an empty one.
        var current = queue.UserPrintTicket?.Clone() ?? queue.DefaultPrintTicket?.Clone() ?? new PrintTicket();
        // The driver merges the request into the base ticket and validates it; the validated
        // ticket can differ from the request when the driver cannot do something asked.
        dialog.PrintTicket = queue.MergeAndValidatePrintTicket(current, ticket).ValidatedPrintTicket;
        // Submits the paginator directly, so no dialog is ever shown to the user.
        dialog.PrintDocument(document.DocumentPaginator, name);
    }

    private static Border CreateDefectLabel(DefectLabelData data)
    {
        const double widthMm = 100, heightMm = 150;
        const double widthDip = widthMm * DipPerMm, heightDip = heightMm * DipPerMm;
        // A 100×150 mm label with 4 mm padding leaves 92×142 mm inside.
        var root = new Border { Width = widthDip, Height = heightDip, Background = Brushes.White, BorderThickness = new Thickness(0), Padding = new Thickness(4 * DipPerMm) };
        root.SnapsToDevicePixels = true;
        var grid = new Grid();
        // Row heights 11+7+17+30+19+7+45+6 add up to exactly 142 mm, the inner height, so every
        // section has a fixed place.
        foreach (double h in new[] { 11, 7, 17, 30, 19, 7, 45, 6 }) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(h * DipPerMm) });

        // Title fills the star column and the subtitle takes the auto column on the right.
        var top = new Grid(); top.ColumnDefinitions.Add(new ColumnDefinition()); top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Children.Add(Text("LORVIMEX", 27, FontWeights.Bold));
        var subtitle = Text("TRIAGEM TÉCNICA", 10, FontWeights.Bold); subtitle.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(subtitle, 1); top.Children.Add(subtitle);
        grid.Children.Add(top);

        var banner = new Border { Background = Brushes.Black, Child = Text("EQUIPAMENTO COM DEFEITO", 12, FontWeights.Bold, Brushes.White, TextAlignment.Center) };
        // Centers the banner text vertically in its fixed 7 mm row.
        banner.Child.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        Grid.SetRow(banner, 1); grid.Children.Add(banner);

        var model = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        model.Children.Add(Text(data.EquipmentId, 26, FontWeights.Bold));
        model.Children.Add(Text((data.Lot + " · " + data.Category).ToUpperInvariant(), 11, FontWeights.Bold));
        Grid.SetRow(model, 2); grid.Children.Add(model);
        // A 30 mm square QR centered in the 30 mm row.
        var qrImage = new Image { Source = Qr(data.LookupUrl), Width = 30 * DipPerMm, Height = 30 * DipPerMm, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center };
        Grid.SetRow(qrImage, 3); grid.Children.Add(qrImage);

        var technical = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        technical.Children.Add(Text(Short(data.Manufacturer + " " + data.Model, 54), 14, FontWeights.Bold));
        technical.Children.Add(Text(FullProcessor(data.Processor, 62), 11));
        technical.Children.Add(Text(Short(data.Memory + " · " + data.Storage, 66), 11));
        technical.Children.Add(Text("S/N " + Short(data.SerialNumber, 60), 10));
        Grid.SetRow(technical, 4); grid.Children.Add(technical);

        // In the raw path this red becomes luminance (201·77 + 21·150 + 34·29) >> 8 = 76, below
        // the 176 threshold, so it prints as a dark band behind the light text.
        var defectHeader = new Border { Background = new SolidColorBrush(Color.FromRgb(201, 21, 34)), Child = Text($"DEFEITOS IDENTIFICADOS · {data.Defects.Count}", 13, FontWeights.Bold, Brushes.White, TextAlignment.Center) };
        defectHeader.Child.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        Grid.SetRow(defectHeader, 5); grid.Children.Add(defectHeader);

        var defectGrid = new Grid();
        // Only six defects are listed, while the header still shows the full count.
        var defects = data.Defects.Take(6).ToList();
        // At least one row exists even when there are no defects, so the grid always has a row
        // definition.
        for (int i = 0; i < Math.Max(1, defects.Count); i++) defectGrid.RowDefinitions.Add(new RowDefinition());
        for (int i = 0; i < defects.Count; i++)
        {
            var defect = defects[i];
            var row = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(Text($"{i + 1}. {Short(defect.Name, 64)}", 11, FontWeights.SemiBold));
            if (!string.IsNullOrWhiteSpace(defect.Detail)) row.Children.Add(Text(Short(defect.Detail, 78), 8));
            Grid.SetRow(row, i); defectGrid.Children.Add(row);
        }
        Grid.SetRow(defectGrid, 6); grid.Children.Add(defectGrid);

        var footer = new Grid(); footer.ColumnDefinitions.Add(new ColumnDefinition()); footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.Children.Add(Text(data.PrintedAt + " · Téc. " + Short(data.Technician, 26), 8));
        // Reports the overflow, for example eight defects give "+2 defeito(s) no QR".
        var more = Text(data.Defects.Count > 6 ? $"+{data.Defects.Count - 6} defeito(s) no QR" : "QR: ficha completa", 8, FontWeights.SemiBold); Grid.SetColumn(more, 1); footer.Children.Add(more);
        Grid.SetRow(footer, 7); grid.Children.Add(footer);
        root.Child = grid;
        return root;
    }

    private static Border CreateDefectLabel75(DefectLabelData data)
    {
        const double widthMm = 100, heightMm = 75, widthDip = widthMm * DipPerMm, heightDip = heightMm * DipPerMm;
        // 2.5 mm padding leaves 95×70 mm inside; rows 7+6+28+6+20+3 add up to exactly 70 mm.
        var root = new Border { Width = widthDip, Height = heightDip, Background = Brushes.White, BorderThickness = new Thickness(0), Padding = new Thickness(2.5 * DipPerMm) };
        root.SnapsToDevicePixels = true;
        var grid = new Grid();
        foreach (double h in new[] { 7, 6, 28, 6, 20, 3 }) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(h * DipPerMm) });

        var top = new Grid(); top.ColumnDefinitions.Add(new ColumnDefinition()); top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Children.Add(Text("LORVIMEX", 21, FontWeights.Bold));
        var title = Text("TRIAGEM TÉCNICA", 9, FontWeights.Bold); title.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(title, 1); top.Children.Add(title);
        grid.Children.Add(top);

        var banner = new Border { Background = Brushes.Black, Child = Text("EQUIPAMENTO COM DEFEITO", 10, FontWeights.Bold, Brushes.White, TextAlignment.Center) };
        banner.Child.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        Grid.SetRow(banner, 1); grid.Children.Add(banner);

        var main = new Grid();
        // The fixed 27 mm column holds the 25 mm QR code; the text column gets the remaining
        // width.
        main.ColumnDefinitions.Add(new ColumnDefinition()); main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(27 * DipPerMm) });
        var model = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Font size depends on the id length: an 8-character id such as "EQ-04281" gets 23, 11–14
        // characters get 18, longer ids get 12.
        model.Children.Add(Text(data.EquipmentId, FitFont(data.EquipmentId, 23, 18, 12), FontWeights.Bold));
        model.Children.Add(Text(Short(data.Manufacturer + " " + data.Model, 52), 13, FontWeights.Bold));
        model.Children.Add(Text("S/N " + Short(data.SerialNumber, 45), 9.5));
        model.Children.Add(Text(FullProcessor(data.Processor, 54), 9));
        model.Children.Add(Text(Short(data.Memory + " · " + data.Storage, 52), 9));
        main.Children.Add(model);
        var qrImage = new Image { Source = Qr(data.LookupUrl), Width = 25 * DipPerMm, Height = 25 * DipPerMm, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(qrImage, 1); main.Children.Add(qrImage); Grid.SetRow(main, 2); grid.Children.Add(main);

        var header = new Border { Background = new SolidColorBrush(Color.FromRgb(201, 21, 34)), Child = Text($"DEFEITOS IDENTIFICADOS · {data.Defects.Count}", 10, FontWeights.Bold, Brushes.White, TextAlignment.Center) };
        header.Child.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        Grid.SetRow(header, 3); grid.Children.Add(header);

        var defectsGrid = new Grid();
        // This layout lists at most four defects.
        var defects = data.Defects.Take(4).ToList();
        for (int i = 0; i < Math.Max(1, defects.Count); i++) defectsGrid.RowDefinitions.Add(new RowDefinition());
        for (int i = 0; i < defects.Count; i++)
        {
            var defect = defects[i];
            var row = new Grid { VerticalAlignment = VerticalAlignment.Center };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5 * DipPerMm) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.Children.Add(Text($"{i + 1}.", 9, FontWeights.Bold));
            var stack = new StackPanel();
            stack.Children.Add(Text(Short(defect.Name, 55), 9.2, FontWeights.SemiBold));
            if (!string.IsNullOrWhiteSpace(defect.Detail)) stack.Children.Add(Text(Short(defect.Detail, 72), 7));
            Grid.SetColumn(stack, 1); row.Children.Add(stack); Grid.SetRow(row, i); defectsGrid.Children.Add(row);
        }
        Grid.SetRow(defectsGrid, 4); grid.Children.Add(defectsGrid);

        // The whole footer fits on one line, and seven defects end it with "+3 no QR".
        var footer = Text($"{CompactDate(data.PrintedAt)} · Téc. {Short(data.Technician, 28)} · {(data.Defects.Count > 4 ? $"+{data.Defects.Count - 4} no QR" : "QR: ficha completa")}", 7.2, FontWeights.SemiBold);
        Grid.SetRow(footer, 5); grid.Children.Add(footer);
        root.Child = grid;
        return root;
    }

    private static Border CreateAssetLabel(DefectLabelData data, double scale)
    {
        // Keeps font scale between 0.75 and 1.4, so a configured 2 becomes 1.4.
        scale = Math.Clamp(scale, .75, 1.4);
        const double widthMm = 34, heightMm = 21.5, widthDip = widthMm * DipPerMm, heightDip = heightMm * DipPerMm;
        // A 34×21.5 mm label with 0.65 mm padding leaves about 32.7×20.2 mm inside.
        var root = new Border { Width = widthDip, Height = heightDip, Background = Brushes.White, BorderThickness = new Thickness(0), Padding = new Thickness(.65 * DipPerMm) };
        root.SnapsToDevicePixels = true;
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition());
        // The footer row is fixed at 3.2 mm and the star row above gets the rest of the height.
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3.2 * DipPerMm) });
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // The 10.8 mm column holds the 10.5 mm QR code plus its 0.55 mm left margin.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10.8 * DipPerMm) });
        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, .65 * DipPerMm, 0) };
        // Font size comes from the id length alone even though the text also has a prefix, and the
        // scale multiplies it.
        left.Children.Add(Text("LORVIMEX · " + data.EquipmentId, FitFont(data.EquipmentId, 7.4, 6.6, 5.6) * scale, FontWeights.Bold));
        left.Children.Add(Text(Short(data.Manufacturer + " " + data.Model, 36), 5.9 * scale, FontWeights.Bold));
        left.Children.Add(Text("S/N " + Short(data.SerialNumber, 27), 5.15 * scale, FontWeights.SemiBold));
        // Monitors show screen size, resolution and inputs; every other category shows processor,
        // memory, storage and optional battery runtime.
        if (data.Category.Equals("Monitor", StringComparison.OrdinalIgnoreCase))
        {
            left.Children.Add(Text("Tela " + Short(data.ScreenSize, 20), 5.7 * scale, FontWeights.SemiBold));
            left.Children.Add(Text(Short(data.ScreenResolution, 24), 5.7 * scale, FontWeights.SemiBold));
            left.Children.Add(Text(Short(data.MonitorInputs, 28), 5.4 * scale, FontWeights.SemiBold));
        }
        else
        {
            left.Children.Add(Text(CompactProcessor(data.Processor, 29), 5.7 * scale, FontWeights.SemiBold));
            left.Children.Add(Text(Short(data.Memory, 28), 5.7 * scale, FontWeights.SemiBold));
            left.Children.Add(Text(Short(data.Storage, 28), 5.7 * scale, FontWeights.SemiBold));
            // A null or zero runtime hides the battery line; only positive values print.
            if (data.BatteryRuntimeMinutes is > 0) left.Children.Add(Text("Bateria " + Runtime(data.BatteryRuntimeMinutes.Value), 4.8 * scale, FontWeights.SemiBold));
        }
        grid.Children.Add(left);
        var qrImage = new Image { Source = Qr(data.LookupUrl), Width = 10.5 * DipPerMm, Height = 10.5 * DipPerMm, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(.55 * DipPerMm, 0, 0, 0) };
        Grid.SetColumn(qrImage, 1); grid.Children.Add(qrImage);
        var footer = new Grid { Margin = new Thickness(0, .2 * DipPerMm, 0, 0) };
        footer.ColumnDefinitions.Add(new ColumnDefinition());
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.Children.Add(Text("Téc. " + Short(data.Technician, 16), 5.1 * scale, FontWeights.Bold));
        var date = Text(CompactDate(data.PrintedAt), 5.1 * scale, FontWeights.Bold); date.HorizontalAlignment = HorizontalAlignment.Right; Grid.SetColumn(date, 1); footer.Children.Add(date);
        // The footer goes in row 1; the main grid stays in the default row 0.
        Grid.SetRow(footer, 1);
        layout.Children.Add(grid);
        layout.Children.Add(footer);
        root.Child = layout;
        return root;
    }

    private static Border CreateAssetLabel75(DefectLabelData data, double scale)
    {
        scale = Math.Clamp(scale, .75, 1.4);
        const double widthMm = 100, heightMm = 75, widthDip = widthMm * DipPerMm, heightDip = heightMm * DipPerMm;
        // 3 mm padding leaves 94×69 mm inside; rows 8+48+8+5 add up to exactly 69 mm.
        var root = new Border { Width = widthDip, Height = heightDip, Background = Brushes.White, BorderThickness = new Thickness(0), Padding = new Thickness(3.0 * DipPerMm) };
        root.SnapsToDevicePixels = true;
        var grid = new Grid();
        foreach (double height in new[] { 8, 48, 8, 5 }) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(height * DipPerMm) });

        var top = new Grid(); top.ColumnDefinitions.Add(new ColumnDefinition()); top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Children.Add(Text("LORVIMEX", 23 * scale, FontWeights.Bold));
        var title = Text("PATRIMONIAL", 10 * scale, FontWeights.Bold); title.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(title, 1); top.Children.Add(title);
        grid.Children.Add(top);

        var main = new Grid();
        main.ColumnDefinitions.Add(new ColumnDefinition());
        // A fixed 34 mm column holds the 32 mm QR code.
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34 * DipPerMm) });
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(Text(data.EquipmentId, FitFont(data.EquipmentId, 25, 20, 15) * scale, FontWeights.Bold));
        info.Children.Add(Text(Short(data.Manufacturer + " " + data.Model, 58), 16 * scale, FontWeights.Bold));
        info.Children.Add(Text("S/N " + Short(data.SerialNumber, 50), 12 * scale, FontWeights.SemiBold));
        if (data.Category.Equals("Monitor", StringComparison.OrdinalIgnoreCase))
        {
            info.Children.Add(Text("Tela " + Short(data.ScreenSize, 42), 12 * scale, FontWeights.SemiBold));
            info.Children.Add(Text(Short(data.ScreenResolution, 48), 12 * scale, FontWeights.SemiBold));
            info.Children.Add(Text(Short(data.MonitorInputs, 54), 10.5 * scale));
        }
        else
        {
            info.Children.Add(Text(FullProcessor(data.Processor, 62), 11 * scale));
            info.Children.Add(Text(Short(data.Memory + " · " + data.Storage, 60), 12 * scale, FontWeights.SemiBold));
            // The GPU line is left out when blank, while Short turns other blank fields into a
            // placeholder.
            if (!string.IsNullOrWhiteSpace(data.Gpu)) info.Children.Add(Text(Short(data.Gpu, 58), 9.5 * scale));
            if (data.BatteryRuntimeMinutes is > 0) info.Children.Add(Text("Autonomia de bateria: " + Runtime(data.BatteryRuntimeMinutes.Value), 10 * scale, FontWeights.SemiBold));
        }
        main.Children.Add(info);
        var qrImage = new Image { Source = Qr(data.LookupUrl), Width = 32 * DipPerMm, Height = 32 * DipPerMm, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(qrImage, 1); main.Children.Add(qrImage); Grid.SetRow(main, 1);
        grid.Children.Add(main);

        var technician = Text("Técnico: " + Short(data.Technician, 36), 10.5 * scale, FontWeights.SemiBold);
        technician.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetRow(technician, 2); grid.Children.Add(technician);
        var details = new Grid(); details.ColumnDefinitions.Add(new ColumnDefinition()); details.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        details.Children.Add(Text("Data/hora: " + CompactDate(data.PrintedAt), 8.5 * scale));
        var qrText = Text("QR: ficha completa", 8.5 * scale, FontWeights.SemiBold); Grid.SetColumn(qrText, 1); details.Children.Add(qrText);
        Grid.SetRow(details, 3); grid.Children.Add(details);
        root.Child = grid;
        return root;
    }

    /// <summary>
    /// Every text is Arial, black by default, with character ellipsis, so text too wide at render
    /// time is trimmed on top of any Short truncation.
    /// </summary>
    private static TextBlock Text(string value, double size, FontWeight? weight = null, Brush? color = null, TextAlignment alignment = TextAlignment.Left) => new()
    {
        Text = value,
        Foreground = color ?? Brushes.Black,
        FontFamily = new FontFamily("Arial"),
        FontSize = size,
        FontWeight = weight ?? FontWeights.Normal,
        TextAlignment = alignment,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };
    /// <summary>
    /// Blank or whitespace values become the placeholder text; others are trimmed and cut hard at
    /// max characters with no ellipsis, so "  abc  " gives "abc".
    /// </summary>
    private static string Short(string value, int max)
    {
        var text = string.IsNullOrWhiteSpace(value) ? "Não informado" : value.Trim();
        return text.Length <= max ? text : text[..max];
    }
    /// <summary>
    /// Strips trademark marks and " CPU" without regard to case, then truncates: "Brand(R)
    /// Model(TM) X CPU @ 2.00GHz" becomes "Brand Model X @ 2.00GHz".
    /// </summary>
    private static string FullProcessor(string value, int max)
    {
        var text = string.IsNullOrWhiteSpace(value) ? "Processador não informado" : value.Trim();
        text = text.Replace("(R)", "", StringComparison.OrdinalIgnoreCase).Replace("(TM)", "", StringComparison.OrdinalIgnoreCase).Replace(" CPU", "", StringComparison.OrdinalIgnoreCase);
        // Collapses runs of spaces that the removals can leave behind.
        text = string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return Short(text, max);
    }
    /// <summary>
    /// Same cleanup as FullProcessor, then also drops the clock part from " @" and any " with
    /// Radeon" suffix: "Brand Model X CPU @ 2.00GHz" becomes "Brand Model X". Because the tests use
    /// index &gt; 0, a match at position 0 cuts nothing.
    /// </summary>
    private static string CompactProcessor(string value, int max)
    {
        var text = string.IsNullOrWhiteSpace(value) ? "Processador não informado" : value.Trim();
        text = text.Replace("(R)", "", StringComparison.OrdinalIgnoreCase).Replace("(TM)", "", StringComparison.OrdinalIgnoreCase).Replace(" CPU", "", StringComparison.OrdinalIgnoreCase);
        int at = text.IndexOf(" @", StringComparison.OrdinalIgnoreCase); if (at > 0) text = text[..at];
        int radeon = text.IndexOf(" with Radeon", StringComparison.OrdinalIgnoreCase); if (radeon > 0) text = text[..radeon];
        text = string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return Short(text, max);
    }
    /// <summary>
    /// Lengths up to 10 use shortSize, 11–14 use mediumSize, 15 or more use longSize.
    /// </summary>
    private static double FitFont(string value, double shortSize, double mediumSize, double longSize) => value.Length <= 10 ? shortSize : value.Length <= 14 ? mediumSize : longSize;
    /// <summary>
    /// Parsing follows the current culture; text that doesn't parse is kept, cut to 16 characters.
    /// </summary>
    private static string CompactDate(string value) => DateTime.TryParse(value, out var parsed) ? parsed.ToString("dd/MM/yy HH:mm") : Short(value, 16);
    /// <summary>
    /// 45 gives "45 min", 60 gives "1h00", 135 gives "2h15"; minutes are padded to two digits.
    /// </summary>
    private static string Runtime(int minutes) => minutes < 60 ? minutes + " min" : (minutes / 60) + "h" + $"{minutes % 60:00}";

    private static System.Windows.Media.Imaging.BitmapImage Qr(string value)
    {
        using var generator = new QRCoder.QRCodeGenerator();
        // Error correction level M; the same text always gives the same QR matrix.
        using var data = generator.CreateQrCode(value, QRCoder.QRCodeGenerator.ECCLevel.M);
        // Five pixels per module in the PNG; Stretch.Uniform on each Image scales it to the
        // label's millimeter size.
        using var stream = new MemoryStream(new QRCoder.PngByteQRCode(data).GetGraphic(5));
        var image = new System.Windows.Media.Imaging.BitmapImage();
        // OnLoad reads the whole stream during EndInit, so disposing the stream on return is fine;
        // Freeze makes the image immutable and usable from any thread.
        image.BeginInit(); image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze();
        return image;
    }

    private static byte[] RenderMonochrome(FrameworkElement visual, int width, int height, bool rotate)
    {
        // Layout uses the visual's explicit Width and Height, which every factory and
        // CreateAssetPage set before calling this.
        visual.Measure(new Size(visual.Width, visual.Height));
        visual.Arrange(new Rect(0, 0, visual.Width, visual.Height));
        visual.UpdateLayout();
        // At 203 DPI one DIP is about 2.11 pixels, so a 100 mm visual spans about 800 pixels,
        // matching the dot counts.
        var target = new RenderTargetBitmap(width, height, 203, 203, PixelFormats.Pbgra32);
        target.Render(visual);
        // Pbgra32 stores four bytes per pixel in blue, green, red, alpha order.
        int stride = width * 4; var bgra = new byte[stride * height]; target.CopyPixels(bgra, stride, 0);
        // The width must be a multiple of 8; every caller passes a byte-aligned width.
        int bytesPerRow = width / 8; var bits = new byte[bytesPerRow * height];
        for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
        {
            // For a 180° turn each output pixel reads its point-mirrored source, so output (0,0)
            // comes from (width−1, height−1).
            int sourceX = rotate ? width - 1 - x : x, sourceY = rotate ? height - 1 - y : y, p = sourceY * stride + sourceX * 4;
            // Weights 29, 150 and 77 add up to 256, so the shift gives a 0–255 luminance; pure
            // white gives (255·256) >> 8 = 255.
            int luminance = (bgra[p] * 29 + bgra[p + 1] * 150 + bgra[p + 2] * 77) >> 8;
            // Light pixels set their bit, most significant bit first: x = 10 lands in byte 1 with
            // mask 0x20.
            if (luminance >= 176) bits[y * bytesPerRow + x / 8] |= (byte)(0x80 >> x % 8);
        }
        return bits;
    }

    private static void SaveMockup(FrameworkElement visual, int width, int height, string path)
    {
        // Mesmo caminho exato dos rótulos: renderiza, liga/desliga pixels 1 bit e grava PNG.
        var bits = RenderMonochrome(visual, width, height, false);
        // Same row packing as RenderMonochrome, so width must again be a multiple of 8.
        int rowBytes = width / 8;
        var bgra = new byte[width * 4 * height];
        int stride = width * 4;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                // A set bit becomes white and a clear bit black, so the PNG matches what the 1-bit
                // threshold produced.
                bool set = (bits[y * rowBytes + x / 8] & (0x80 >> x % 8)) != 0;
                byte v = set ? (byte)255 : (byte)0;
                int p = y * stride + x * 4;
                bgra[p] = v; bgra[p + 1] = v; bgra[p + 2] = v; bgra[p + 3] = 255;
            }
        // Bgra32 with alpha fixed at 255 gives an opaque image at the same 203 DPI as the render.
        var source = System.Windows.Media.Imaging.BitmapSource.Create(width, height, 203, 203,
            System.Windows.Media.PixelFormats.Bgra32, null, bgra, stride);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Rounds to whole dots with a minimum of 1: 21.5 mm gives 172 and 0 mm gives 1.
    /// </summary>
    private static int Dots(double millimeters) => Math.Max(1, (int)Math.Round(millimeters * DotsPerMm));
    /// <summary>
    /// Rounds up to a multiple of 8 with a minimum of 8: 270 gives 272 and 0 gives 8.
    /// </summary>
    private static int ByteAligned(int dots) => Math.Max(8, (dots + 7) / 8 * 8);

    /// <summary>
    /// Builds the Q command from the label height in dots. "Continuous" uses a zero gap; any other
    /// mode takes the gap converted to dots and clamped to 16..240, so 3 mm gives 24 and 0.5 mm
    /// gives 16.
    /// </summary>
    private static string LengthCommand(string mode, double gapOrMarkMm, double sensorOffsetMm, int height)
    {
        if (mode == "Continuous") return $"Q{height},0\r\n";
        int gap = Math.Clamp((int)Math.Round(gapOrMarkMm * DotsPerMm), 16, 240);
        // Black-mark mode adds the non-negative sensor offset: a 75 mm label with a 2 mm mark and
        // 1 mm offset gives "Q600,B16+8".
        if (mode == "BlackMark")
        {
            int offset = Math.Max(0, (int)Math.Round(sensorOffsetMm * DotsPerMm));
            return $"Q{height},B{gap}+{offset}\r\n";
        }
        return $"Q{height},{gap}\r\n";
    }

    /// <summary>
    /// ASCII encoding turns any non-ASCII character into '?', so command strings must stay plain
    /// ASCII.
    /// </summary>
    private static void Write(Stream stream, string value) { var b = Encoding.ASCII.GetBytes(value); stream.Write(b); }

    private static void SendRaw(string printer, byte[] bytes, string name)
    {
        if (printer.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase))
        {
            var uri = new Uri(printer);
            using var client = new TcpClient();
            client.Connect(uri.Host, uri.Port > 0 ? uri.Port : NetworkPrinterProbe.DefaultPort);
            using var tcp = client.GetStream();
            tcp.Write(bytes);
            tcp.Flush();
            return;
        }

        // Spooler sequence is open, start document, start page, write, end page, end document,
        // close; each try/finally releases the levels already opened even when a later step
        // throws.
        if (!OpenPrinter(printer, out var handle, IntPtr.Zero)) Throw("abrir a fila");
        try
        {
            // The RAW datatype makes the spooler pass the bytes to the printer without driver
            // rendering; OutputFile stays null.
            var doc = new DocInfo { DocumentName = name, DataType = "RAW" };
            if (StartDocPrinter(handle, 1, ref doc) == 0) Throw("iniciar o documento");
            try
            {
                if (!StartPagePrinter(handle)) Throw("iniciar a página");
                try
                {
                    // A short write counts as failure, and the message shows written and total
                    // byte counts.
                    if (!WritePrinter(handle, bytes, bytes.Length, out var written) || written != bytes.Length) Throw($"enviar os dados ({written}/{bytes.Length})");
                }
                finally { EndPagePrinter(handle); }
            }
            finally { EndDocPrinter(handle); }
        }
        finally { ClosePrinter(handle); }
    }

    /// <summary>
    /// Sequential Unicode layout with three string pointers, passed to StartDocPrinter as info
    /// level 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo { [MarshalAs(UnmanagedType.LPWStr)] public string DocumentName; [MarshalAs(UnmanagedType.LPWStr)] public string OutputFile; [MarshalAs(UnmanagedType.LPWStr)] public string DataType; }
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)] private static extern int StartDocPrinter(IntPtr handle, int level, ref DocInfo info);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool StartPagePrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool WritePrinter(IntPtr handle, byte[] bytes, int count, out int written);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool EndPagePrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool EndDocPrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool ClosePrinter(IntPtr handle);
    /// <summary>
    /// Reads the last Win32 error, which the imports record through SetLastError = true; it must
    /// run right after the failing call, before any other native call.
    /// </summary>
    private static void Throw(string operation) => throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Não foi possível " + operation + " na impressora.");
}
