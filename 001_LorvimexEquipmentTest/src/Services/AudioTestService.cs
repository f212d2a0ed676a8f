/*
 * Builds a short stereo diagnostic sequence in memory as a 16-bit PCM WAV and plays it on one
 * speaker only, so each channel can be checked by ear. PlayChannel sounds a system chime and
 * waits, then replaces whatever sequence was playing. The static fields hold the current player
 * and stream between calls.
 */
using System.Media;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Lorvimex.EquipmentTest.Services;

public static class AudioTestService
{
    private static SoundPlayer? _player;
    private static MemoryStream? _stream;

    /// <summary>
    /// Being async void, callers can't await this or observe its exceptions. The sequence starts
    /// 450 ms after the chime.
    /// </summary>
    public static async void PlayChannel(bool left)
    {
        SystemSounds.Asterisk.Play();
        await Task.Delay(450);

        // The previous player is stopped before its stream is disposed, so it isn't left reading a
        // closed stream.
        _player?.Stop();
        _stream?.Dispose();
        _stream = CreateDiagnosticSequence(left);
        _player = new SoundPlayer(_stream);
        _player.Play();
    }

    private static MemoryStream CreateDiagnosticSequence(bool left)
    {
        const int sampleRate = 44100;
        // 4.2 s at 44100 Hz gives 185220 frames. Each frame holds two 16-bit samples, so dataSize
        // is 740880 bytes, plus a 44-byte header.
        const int samples = (int)(sampleRate * 4.2);
        int dataSize = samples * 2 * 16 / 8;
        var ms = new MemoryStream(44 + dataSize);

        using (var writer = new BinaryWriter(ms, Encoding.ASCII, leaveOpen: true))
        {
            writer.Write("RIFF"u8.ToArray());
            // The RIFF size counts everything after this field: the remaining 36 header bytes plus
            // the data.
            writer.Write(36 + dataSize);
            writer.Write("WAVE"u8.ToArray());
            writer.Write("fmt "u8.ToArray());
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)2);
            writer.Write(sampleRate);
            // Byte rate and block align (next lines) follow from 2 channels × 2 bytes = 4 bytes
            // per frame.
            writer.Write(sampleRate * 4);
            writer.Write((short)4);
            writer.Write((short)16);
            writer.Write("data"u8.ToArray());
            writer.Write(dataSize);

            for (int index = 0; index < samples; index++)
            {
                double t = index / (double)sampleRate;
                double frequency;
                double amplitude;

                // Timeline: 0–1.4 s sweeps 180→1280 Hz while getting louder, and 1.4–2.7 s sweeps
                // 900→4200 Hz. From 2.7 to 3.5 s a 95 Hz tone switches between loud and quiet
                // every 0.125 s, and the rest is 820 Hz beeps 0.055 s long every 0.18 s.
                if (t < 1.4)
                {
                    double progress = t / 1.4;
                    frequency = 180 + 1100 * progress;
                    amplitude = 0.04 + 0.18 * progress;
                }
                else if (t < 2.7)
                {
                    double progress = (t - 1.4) / 1.3;
                    frequency = 900 + 3300 * progress;
                    amplitude = 0.16 + 0.13 * progress;
                }
                else if (t < 3.5)
                {
                    frequency = 95;
                    amplitude = ((int)((t - 2.7) * 8) % 2 == 0) ? 0.36 : 0.05;
                }
                else
                {
                    frequency = 820;
                    amplitude = ((t - 3.5) % 0.18 < 0.055) ? 0.46 : 0.02;
                }

                // Ramps in over the first 800 frames (about 18 ms) and out over the last 1200
                // (about 27 ms), so the edges don't click.
                double fade = Math.Min(1, index / 800d) * Math.Min(1, (samples - index) / 1200d);
                double value = Math.Sin(2 * Math.PI * frequency * t) * amplitude * fade;
                // Clamping to ±0.48 caps peaks near 15728, under half of full scale.
                short sample = (short)(Math.Clamp(value, -0.48, 0.48) * short.MaxValue);
                // Frames are interleaved left then right, and the unselected channel gets silence.
                writer.Write(left ? sample : (short)0);
                writer.Write(left ? (short)0 : sample);
            }
        }

        // Rewound so the player reads the WAV from its header.
        ms.Position = 0;
        return ms;
    }
}
