// Stand-in for the OpenCvSharp4.WpfExtensions package, which is not served here.
// Written from its caller (CameraCaptureService): only BitmapSourceConverter.ToBitmapSource(Mat), which copies the
// pixels of an 8-bit Mat of the served OpenCvSharp4 into a WPF BitmapSource (1, 3 or 4 channels: Gray8, Bgr24, Bgra32).
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OpenCvSharp.WpfExtensions;

public static class BitmapSourceConverter
{
    public static BitmapSource ToBitmapSource(this Mat src)
    {
        if (src.Depth() != MatType.CV_8U) throw new NotSupportedException("Somente imagens de 8 bits por canal são convertidas.");
        var format = src.Channels() switch
        {
            1 => PixelFormats.Gray8,
            3 => PixelFormats.Bgr24,
            4 => PixelFormats.Bgra32,
            var channels => throw new NotSupportedException($"Imagem com {channels} canais não é suportada.")
        };
        using var copy = src.IsContinuous() ? null : src.Clone();
        var mat = copy ?? src;
        var stride = (int)mat.Step();
        return BitmapSource.Create(mat.Width, mat.Height, 96, 96, format, null, mat.Data, stride * mat.Height, stride);
    }
}
