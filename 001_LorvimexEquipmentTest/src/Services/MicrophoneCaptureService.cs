/*
 * Captures audio from the first input device as 16 kHz, 16-bit mono and reports the loudness of
 * each roughly 80 ms buffer in decibels. Start closes any earlier capture before opening a new
 * one. Errors from Start and from a stopped recording, along with a missing device, are reported
 * through Failed instead of being thrown.
 */
using System;
using NAudio.Wave;

namespace Lorvimex.EquipmentTest.Services;

public sealed class MicrophoneCaptureService : IDisposable
{
    private WaveInEvent? _waveIn;
    /// <summary>
    /// Counts the buffers measured since the last Start and is sent with each level.
    /// </summary>
    private int _samples;

    public event Action<double, int>? LevelChanged;
    public event Action<string>? Failed;

    public void Start()
    {
        // Stopping first keeps a repeated Start from leaving an earlier device recording.
        Stop();
        try
        {
            if (WaveInEvent.DeviceCount == 0)
            {
                Failed?.Invoke("Nenhum dispositivo de captura de áudio foi encontrado.");
                return;
            }

            _samples = 0;
            _waveIn = new WaveInEvent
            {
                DeviceNumber = 0,
                WaveFormat = new WaveFormat(16000, 16, 1),
                BufferMilliseconds = 80
            };
            _waveIn.DataAvailable += WaveIn_DataAvailable;
            _waveIn.RecordingStopped += (_, e) =>
            {
                if (e.Exception is not null) Failed?.Invoke(e.Exception.Message);
            };
            _waveIn.StartRecording();
        }
        catch (Exception ex)
        {
            Failed?.Invoke(ex.Message);
        }
    }

    private void WaveIn_DataAvailable(object? sender, WaveInEventArgs e)
    {
        var sum = 0.0;
        var count = 0;
        // Steps over 16-bit samples; the index + 1 bound skips a trailing odd byte.
        for (var index = 0; index + 1 < e.BytesRecorded; index += 2)
        {
            var sample = BitConverter.ToInt16(e.Buffer, index) / 32768.0;
            sum += sample * sample;
            count++;
        }
        if (count == 0) return;

        var rms = Math.Sqrt(sum / count);
        // Silence is floored at -90 dB; for example, an RMS of 0.5 gives 20·log10(0.5) ≈ -6.02 dB.
        var db = rms <= 0 ? -90.0 : Math.Max(-90.0, 20.0 * Math.Log10(rms));
        _samples++;
        LevelChanged?.Invoke(db, _samples);
    }

    public void Stop()
    {
        // Repeated Stop or Dispose calls return here without doing anything.
        if (_waveIn is null) return;
        try { _waveIn.StopRecording(); } catch { }
        _waveIn.DataAvailable -= WaveIn_DataAvailable;
        _waveIn.Dispose();
        _waveIn = null;
    }

    public void Dispose() => Stop();
}
