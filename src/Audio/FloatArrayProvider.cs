using System.Runtime.InteropServices;
using NAudio.Wave;

namespace PerfectAudioshots.Audio;

/// <summary>
/// Готовый стереоблок 48 кГц для воспроизведения: отдаёт отсчёты с усилением один раз, затем 0,
/// и плеер на этом останавливается.
/// </summary>
public sealed class FloatArrayProvider(float[] samples, float gain) : IWaveProvider
{
    private int _position;

    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(AudioFormat.SampleRate, AudioFormat.Channels);

    /// <summary>Returns bytes, always whole samples; 0 once every sample has been given.</summary>
    public int Read(Span<byte> buffer)
    {
        var output = MemoryMarshal.Cast<byte, float>(buffer);
        var count = Math.Min(output.Length, samples.Length - _position);
        for (var i = 0; i < count; i++)
            output[i] = samples[_position + i] * gain;
        _position += count;
        return count * sizeof(float);
    }
}
