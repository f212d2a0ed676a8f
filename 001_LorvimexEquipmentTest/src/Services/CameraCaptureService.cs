/*
 * Captures frames from the first webcam on a background task. Each frame becomes a frozen WPF
 * bitmap plus brightness, sharpness and frame-rate figures, delivered through FrameReady. Start
 * cancels any running loop before launching a new one, and Stop waits for the loop to end, which
 * is also where the device is released. Both events are raised on the worker thread. Failed
 * reports an open failure, five seconds without frames, or exceptions not caused by cancellation.
 */
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using System.Diagnostics;
using System.Windows.Media.Imaging;

namespace Lorvimex.EquipmentTest.Services;

/// <summary>
/// Frames counts frames since capture began, and Brightness is the mean gray level (0–255).
/// Sharpness is the variance of the Laplacian, and Fps is the average rate since start.
/// </summary>
public sealed record CameraFrameMetrics(int Frames, double Brightness, double Sharpness, double Fps);

public sealed class CameraCaptureService : IDisposable
{
    private CancellationTokenSource? _cts;
    private VideoCapture? _capture;
    private Task? _worker;

    public event Action<BitmapSource, CameraFrameMetrics>? FrameReady;
    public event Action<string>? Failed;

    public void Start()
    {
        Stop();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _worker = Task.Run(() => CaptureLoop(token));
    }

    private void CaptureLoop(CancellationToken token)
    {
        try
        {
            // DirectShow is tried first, and Media Foundation only if that device does not open.
            _capture = new VideoCapture(0, VideoCaptureAPIs.DSHOW);
            if (!_capture.IsOpened())
            {
                _capture.Dispose();
                _capture = new VideoCapture(0, VideoCaptureAPIs.MSMF);
            }
            if (!_capture.IsOpened())
            {
                Failed?.Invoke("A webcam foi enumerada, mas não pôde ser aberta. Ela pode estar ocupada, bloqueada ou sem driver funcional.");
                return;
            }

            // These are requested sizes; the driver may deliver a different resolution.
            _capture.Set(VideoCaptureProperties.FrameWidth, 1280);
            _capture.Set(VideoCaptureProperties.FrameHeight, 720);

            using var frame = new Mat();
            using var gray = new Mat();
            using var laplacian = new Mat();
            int count = 0;
            var timer = Stopwatch.StartNew();
            // Restarted on every good frame, so it measures how long reads have been failing in a
            // row.
            var noFrameTimer = Stopwatch.StartNew();

            while (!token.IsCancellationRequested)
            {
                if (!_capture.Read(frame) || frame.Empty())
                {
                    if (noFrameTimer.Elapsed > TimeSpan.FromSeconds(5))
                    {
                        Failed?.Invoke("A câmera abriu, mas não entregou imagem por 5 segundos. Verifique privacidade, cabo e driver.");
                        return;
                    }
                    // Waiting 40 ms between failed reads keeps the loop from spinning.
                    Thread.Sleep(40);
                    continue;
                }

                noFrameTimer.Restart();
                count++;
                Cv2.CvtColor(frame, gray, ColorConversionCodes.BGR2GRAY);
                double brightness = Cv2.Mean(gray).Val0;
                Cv2.Laplacian(gray, laplacian, MatType.CV_64F);
                Cv2.MeanStdDev(laplacian, out _, out Scalar stddev);
                // Squaring the standard deviation gives the variance; more edge detail gives
                // larger values.
                double sharpness = stddev.Val0 * stddev.Val0;
                var bitmap = BitmapSourceConverter.ToBitmapSource(frame);
                // Freezing lets the bitmap be used on the UI thread even though it was created
                // here.
                bitmap.Freeze();
                // The 0.1 s floor bounds early readings: a first frame at 0.05 s gives 1/0.1 = 10
                // fps, not 20.
                double fps = count / Math.Max(0.1, timer.Elapsed.TotalSeconds);
                FrameReady?.Invoke(bitmap, new CameraFrameMetrics(count, brightness, sharpness, fps));
                Thread.Sleep(15);
            }
        }
        catch (Exception ex)
        {
            // Exceptions after cancellation are treated as part of shutdown and not reported.
            if (!token.IsCancellationRequested)
            {
                Failed?.Invoke(ex.Message);
            }
        }
        finally
        {
            // Runs on every exit path, including the returns after Failed.
            _capture?.Release();
            _capture?.Dispose();
            _capture = null;
        }
    }

    public void Stop()
    {
        var cts = _cts;
        // Clearing the field first makes a second Stop or Dispose do nothing.
        _cts = null;
        if (cts is null) return;
        cts.Cancel();
        // O worker libera a própria câmera; esperar por ele evita usá-la de outra thread e que um novo Start a encontre aberta.
        try { _worker?.Wait(); } catch { }
        cts.Dispose();
    }

    public void Dispose() => Stop();
}
