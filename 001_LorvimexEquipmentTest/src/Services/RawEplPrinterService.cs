/*
 * Turns a WPF label visual into a raw EPL job and sends it straight to a Windows print queue
 * through the spooler API. BuildDefectTestPayload renders the visual to a 1-bit bitmap and frames
 * it with EPL setup and print commands. PrintDefectTestLabelAsync can send a separate calibration
 * job first, then the label. Send spools each byte array as one RAW document.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using Lorvimex.EquipmentTest.Models;

namespace Lorvimex.EquipmentTest.Services;

public static class RawEplPrinterService
{
    /// <summary>
    /// Matches the 203 dpi used in RenderMonochrome, so 100 mm becomes 800 dots.
    /// </summary>
    private const double DotsPerMillimeter = 8;
    private const int CalibrationWaitMilliseconds = 6000;

    /// <summary>
    /// Mirrors the Win32 DOC_INFO_1 layout as three Unicode string pointers, so the field order
    /// must not change; OutputFile stays null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string DocumentName;
        [MarshalAs(UnmanagedType.LPWStr)] public string OutputFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string DataType;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinter", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string printerName, out IntPtr printerHandle, IntPtr defaults);
    [DllImport("winspool.drv", EntryPoint = "StartDocPrinter", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int StartDocPrinter(IntPtr printerHandle, int level, ref DocInfo docInfo);
    [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printerHandle);
    [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printerHandle, byte[] bytes, int count, out int written);
    [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printerHandle);
    [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printerHandle);
    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printerHandle);

    /// <summary>
    /// The payload is built before anything is spooled, so a rendering error throws with nothing
    /// queued. Must run on an STA thread, because WPF elements are laid out and rendered here.
    /// </summary>
    public static async Task PrintDefectTestLabelAsync(string printerName, AppSettings settings, string portalUrl, string technician)
    {
        var payload = BuildDefectTestPayload(settings, portalUrl, technician);
        if (settings.DefectCalibrateBeforePrint)
        {
            Send(printerName, Encoding.ASCII.GetBytes("xa\r\n"), "LORVIMEX · Calibração automática da Impressora 2");
            await Task.Delay(CalibrationWaitMilliseconds);
        }
        Send(printerName, payload, "LORVIMEX · Teste Impressora 2 · EPL 100x150");
    }

    public static byte[] BuildDefectTestPayload(AppSettings settings, string portalUrl, string technician)
    {
        var visual = LabelVisualFactory.CreateDefectPrinterTest(
            portalUrl,
            technician,
            settings.DefectLabelWidthMm,
            settings.DefectLabelHeightMm);
        // Millimetres are rounded to dots, with a floor of 8 dots; the page width is never smaller
        // than the printable width. Example: 100 x 150 mm gives 800 x 1200 dots.
        int printableWidth = Math.Max(8, (int)Math.Round(settings.DefectLabelWidthMm * DotsPerMillimeter));
        int labelHeight = Math.Max(8, (int)Math.Round(settings.DefectLabelHeightMm * DotsPerMillimeter));
        int pageWidth = Math.Max(printableWidth, (int)Math.Round(settings.DefectPageWidthMm * DotsPerMillimeter));
        int left = Math.Max(0, (int)Math.Round(settings.DefectMarginLeftMm * DotsPerMillimeter));
        int top = Math.Max(0, (int)Math.Round(settings.DefectMarginTopMm * DotsPerMillimeter));
        // GW takes whole bytes per row, so the width is rounded up to a multiple of 8: 797 dots
        // gives 100 bytes and an 800-dot render.
        int bytesPerRow = (printableWidth + 7) / 8;
        int renderWidth = bytesPerRow * 8;
        byte[] bitmap = RenderMonochrome(visual, renderWidth, labelHeight, settings.DefectRotate180);

        using var stream = new MemoryStream();
        // N starts a fresh image, q sets the page width, Q sets length and sensor, GW places the
        // bitmap at the margin offset, and P prints.
        WriteAscii(stream, "N\r\n");
        WriteAscii(stream, $"q{pageWidth}\r\n");
        WriteAscii(stream, BuildLengthCommand(settings, labelHeight));
        WriteAscii(stream, $"GW{left},{top},{bytesPerRow},{labelHeight},");
        // Raw bitmap bytes follow the comma directly, and their count equals bytesPerRow times
        // labelHeight.
        stream.Write(bitmap);
        // Copies are clamped, so 0 prints one and 80 prints fifty.
        WriteAscii(stream, $"\r\nP{Math.Clamp(settings.DefectCopies, 1, 50)},1\r\n");
        return stream.ToArray();
    }

    /// <summary>
    /// Mode strings are compared case-sensitively, and anything other than Continuous or BlackMark
    /// gets the gap form. Gap or mark is clamped to 16..240 dots: 3 mm gives Q1200,24 and 1 mm is
    /// raised to 16.
    /// </summary>
    private static string BuildLengthCommand(AppSettings settings, int labelHeightDots)
    {
        if (settings.DefectSensorMode == "Continuous")
        {
            return $"Q{labelHeightDots},0\r\n";
        }

        int sensor = Math.Clamp((int)Math.Round(settings.DefectGapOrMarkMm * DotsPerMillimeter), 16, 240);
        if (settings.DefectSensorMode == "BlackMark")
        {
            int offset = Math.Max(0, (int)Math.Round(settings.DefectSensorOffsetMm * DotsPerMillimeter));
            return $"Q{labelHeightDots},B{sensor}+{offset}\r\n";
        }

        return $"Q{labelHeightDots},{sensor}\r\n";
    }

    /// <summary>
    /// Lays out the element at its own Width and Height, renders it at 203 dpi as BGRA, and packs
    /// one bit per pixel, most significant bit first. width must be a multiple of 8.
    /// </summary>
    private static byte[] RenderMonochrome(FrameworkElement visual, int width, int height, bool rotate180)
    {
        visual.Measure(new System.Windows.Size(visual.Width, visual.Height));
        visual.Arrange(new System.Windows.Rect(0, 0, visual.Width, visual.Height));
        visual.UpdateLayout();

        var target = new RenderTargetBitmap(width, height, 203, 203, System.Windows.Media.PixelFormats.Pbgra32);
        target.Render(visual);

        int stride = width * 4;
        var pixels = new byte[stride * height];
        target.CopyPixels(pixels, stride, 0);

        int bytesPerRow = width / 8;
        var output = new byte[bytesPerRow * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Rotation reads each pixel's mirror in both axes; at width 800, output x 0 reads
                // source x 799.
                int logicalX = rotate180 ? width - 1 - x : x;
                int logicalY = rotate180 ? height - 1 - y : y;
                int p = logicalY * stride + logicalX * 4;
                byte b = pixels[p];
                byte g = pixels[p + 1];
                byte r = pixels[p + 2];
                // The weights sum to 256, so the shift gives 0..255; pixels at or above 176 set
                // their bit and darker ones leave it clear.
                int luminance = (r * 77 + g * 150 + b * 29) >> 8;
                if (luminance >= 176)
                {
                    output[y * bytesPerRow + (x / 8)] |= (byte)(1 << (7 - (x % 8)));
                }
            }
        }

        return output;
    }

    private static void WriteAscii(System.IO.Stream stream, string value)
    {
        var bytes = Encoding.ASCII.GetBytes(value);
        stream.Write(bytes);
    }

    /// <summary>
    /// Nested finally blocks undo each step that succeeded in reverse order: page, document,
    /// handle. A failed OpenPrinter throws before the outer try, so ClosePrinter only sees an
    /// opened handle.
    /// </summary>
    private static void Send(string printerName, byte[] payload, string documentName)
    {
        if (!OpenPrinter(printerName, out var printer, IntPtr.Zero))
        {
            ThrowLastError("abrir a fila");
        }

        try
        {
            var doc = new DocInfo { DocumentName = documentName, DataType = "RAW" };
            if (StartDocPrinter(printer, 1, ref doc) == 0) ThrowLastError("iniciar o documento RAW");
            try
            {
                if (!StartPagePrinter(printer)) ThrowLastError("iniciar a página RAW");
                try
                {
                    // A short write is treated as a failure too.
                    if (!WritePrinter(printer, payload, payload.Length, out int written) || written != payload.Length)
                    {
                        ThrowLastError($"enviar os dados ({written}/{payload.Length} bytes)");
                    }
                }
                finally { EndPagePrinter(printer); }
            }
            finally { EndDocPrinter(printer); }
        }
        finally
        {
            ClosePrinter(printer);
        }
    }

    /// <summary>
    /// Relies on SetLastError on the imports to read the code saved by the failing call.
    /// </summary>
    private static void ThrowLastError(string operation)
    {
        throw new Win32Exception(Marshal.GetLastWin32Error(), $"Não foi possível {operation} na Impressora 2.");
    }
}
