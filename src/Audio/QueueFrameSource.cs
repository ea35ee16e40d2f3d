/*
 * Reads one capture source's stereo chunks from a FrameQueue and returns them as interleaved
 * samples in the requested channel count, scaled by a gain. A prefix array, if given, is served
 * first. After that, converted chunk data waits in a FIFO and silence marks accumulate as a frame
 * counter. Read serves the FIFO before any silence, blocks in 100 ms waits only while both are
 * empty, and returns 0 once the queue is drained.
 */
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Audio;

/// <summary>
/// Один источник из очереди: преобразует кадры до нужного числа каналов и громкости и отдаёт
/// столько, сколько у него есть. Отмеченная в очереди тишина отдаётся нулями на её длину.
/// </summary>
public sealed class QueueFrameSource : IFrameSource
{
    private const int WaitMs = 100;

    private readonly FrameQueue _queue;
    private readonly float _gain;
    private readonly float[] _prefix;
    private int _prefixOffset;
    /// <summary>
    /// Silent frames still owed to callers. They are counted in frames, not samples, and are
    /// emitted as zeros only after the FIFO is empty.
    /// </summary>
    private long _silence;
    /// <summary>Уже приведённые к формату отдачи кадры, не отданные прошлому чтению Read.</summary>
    private readonly FloatFifo _pending = new(16384);
    /// <summary>Буфер преобразования одного блока, растёт по мере максимума блока очереди.</summary>
    private float[] _scratch = Array.Empty<float>();

    public QueueFrameSource(FrameQueue queue, int channels, float gain, float[]? prefix = null)
    {
        // Only mono and stereo are accepted, because Convert handles just these two layouts.
        if (channels is not (1 or 2))
            throw new ArgumentOutOfRangeException(nameof(channels));

        _queue = queue;
        _gain = gain;
        _prefix = prefix ?? Array.Empty<float>();
        Channels = channels;
    }

    public int Channels { get; }

    public int Read(Span<float> buffer)
    {
        // Отдаётся только целое число кадров.
        var capacity = buffer.Length - buffer.Length % Channels;
        if (capacity == 0)
            throw new ArgumentException("Буфер меньше одного кадра.", nameof(buffer));

        if (_prefixOffset < _prefix.Length)
            return ReadPrefix(buffer[..capacity]);

        // Очередь ждётся только тогда, когда отдать уже нечего.
        while (_pending.Count == 0 && _silence == 0)
        {
            if (_queue.TryTake(WaitMs, out var chunk))
            {
                Accept(chunk);
                FrameQueue.Release(chunk);
            }
            else if (_queue.IsDrained)
                return 0;
        }

        if (_pending.Count > 0)
            return _pending.Read(buffer[..capacity]);

        // Example: stereo with 1000 silent frames owed and a 1500-sample buffer emits 1500 zeros,
        // subtracts 750 frames and leaves 250 for the next Read.
        var emit = (int)Math.Min(_silence * Channels, capacity);
        buffer[..emit].Clear();
        _silence -= emit / Channels;
        return emit;
    }

    private void Accept(SampleChunk chunk)
    {
        if (chunk.Data is { } data)
            Append(data.AsSpan(0, chunk.Count));
        else
            _silence += chunk.Count / 2;
    }

    private int ReadPrefix(Span<float> buffer)
    {
        // The prefix is always stereo, so its remaining frames are half its remaining samples. A
        // mono buffer of 300 samples takes 300 prefix frames, which is 600 source samples.
        var frames = Math.Min(buffer.Length / Channels, (_prefix.Length - _prefixOffset) / 2);
        var samples = _prefix.AsSpan(_prefixOffset, frames * 2);
        _prefixOffset += frames * 2;
        return Convert(samples, buffer);
    }

    private void Append(ReadOnlySpan<float> stereo)
    {
        // Stereo at unit gain needs no conversion, so the chunk goes straight into the FIFO and
        // skips the scratch buffer.
        if (Channels == 2 && _gain == 1f)
        {
            _pending.Write(stereo);
            return;
        }

        var target = stereo.Length / 2 * Channels;
        if (_scratch.Length < target)
            _scratch = new float[target];
        var converted = _scratch.AsSpan(0, target);
        Convert(stereo, converted);
        _pending.Write(converted);
    }

    private int Convert(ReadOnlySpan<float> stereo, Span<float> target)
    {
        var frames = stereo.Length / 2;
        if (Channels == 1)
        {
            // Each mono sample is the average of left and right, then multiplied by the gain.
            for (var f = 0; f < frames; f++)
                target[f] = (stereo[f * 2] + stereo[f * 2 + 1]) * 0.5f * _gain;
        }
        else
        {
            for (var s = 0; s < frames * 2; s++)
                target[s] = stereo[s] * _gain;
        }
        return frames * Channels;
    }
}
