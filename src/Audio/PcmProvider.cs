using System.Numerics;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace PerfectAudioshots.Audio;

/// <summary>
/// Адаптер IFrameSource в NAudio-интерфейс: только формат и пересчёт float в 16-битный PCM.
/// Выбор источника и микширование сюда не относятся.
/// </summary>
public sealed class PcmProvider : IWaveProvider
{
    private readonly IFrameSource _source;
    private long _samplesRead;
    /// <summary>Максимум последнего прочитанного блока, 0...1. Пишется и читается из разных
    /// потоков — поэтому через Volatile, а не обычным обращением к полю.</summary>
    private float _peak;
    private float[] _samples = Array.Empty<float>();

    public PcmProvider(IFrameSource source)
    {
        _source = source;
        WaveFormat = new WaveFormat(AudioFormat.SampleRate, 16, source.Channels);
    }

    public WaveFormat WaveFormat { get; }

    /// <summary>Сколько кадров уже получено от источника — так измеряется длина записи
    /// без повторного обращения к файлу.</summary>
    public long FramesRead => Interlocked.Read(ref _samplesRead) / WaveFormat.Channels;

    /// <summary>Максимум амплитуды в последнем прочитанном блоке, 0...1 — показатель громкости,
    /// не требующий отдельных расчётов.</summary>
    public float Peak => Volatile.Read(ref _peak);

    /// <summary>
    /// Returns bytes, always a whole number of frames. 0 means the source has ended or the buffer
    /// holds less than one frame.
    /// </summary>
    public int Read(Span<byte> buffer)
    {
        var channels = WaveFormat.Channels;
        var capacity = buffer.Length / sizeof(short);
        // A 4,002-byte buffer in stereo gives 2,001 samples, trimmed to 2,000.
        capacity -= capacity % channels;
        if (capacity == 0)
            return 0;

        // The scratch array only grows, so steady reads do not allocate.
        if (_samples.Length < capacity)
            _samples = new float[capacity];

        var read = _source.Read(_samples.AsSpan(0, capacity));
        if (read == 0)
            return 0;

        var output = MemoryMarshal.Cast<byte, short>(buffer);
        var peak = 0f;
        for (var s = 0; s < read; s++)
        {
            var sample = _samples[s];
            peak = Math.Max(peak, Math.Abs(sample));
            // Округление к ближайшему, а не отбрасывание дробной части.
            output[s] = (short)Math.Clamp(MathF.Round(sample * short.MaxValue), short.MinValue, short.MaxValue);
        }

        // Capped at 1, matching the clamp that clips samples beyond full scale.
        Volatile.Write(ref _peak, Math.Min(peak, 1f));
        // Counted in samples. FramesRead divides by the channel count.
        Interlocked.Add(ref _samplesRead, read);
        return read * sizeof(short);
    }
}
