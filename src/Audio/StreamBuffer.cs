namespace PerfectAudioshots.Audio;

/// <summary>
/// Очередь потока как последовательность сегментов с начальной отметкой, поэтому промежуток между
/// сегментами не склеивается, а каждый сегмент знает своё время.
/// </summary>
public sealed class StreamBuffer
{
    private readonly Queue<StreamSegment> _segments = new();
    /// <summary>
    /// Total unread frames across all segments, kept in step by Enqueue and Advance.
    /// </summary>
    private long _frames;

    /// <summary>Сколько кадров лежит в очереди.</summary>
    public long Frames => _frames;

    /// <summary>Отметка первого ещё не прочитанного кадра.</summary>
    public long HeadTimestamp
    {
        // Needs at least one segment, because Peek on an empty queue throws. Callers check Frames
        // first. A segment at T with 480 frames read gives T plus 10 ms.
        get
        {
            var head = _segments.Peek();
            return head.Timestamp + AudioClock.FromFrames(head.Offset);
        }
    }

    public void Push(ReadOnlySpan<float> frames, long timestamp)
    {
        // Less than one whole frame is ignored. The data is copied, so the caller may reuse its
        // span.
        if (frames.Length >= 2)
            Enqueue(new StreamSegment(frames.ToArray(), frames.Length / 2, timestamp));
    }

    /// <summary>Принимает готовый массив во владение, без копирования.</summary>
    public void PushOwned(float[] frames, long timestamp)
    {
        // The array is kept, not copied. The caller must not change it afterwards.
        if (frames.Length >= 2)
            Enqueue(new StreamSegment(frames, frames.Length / 2, timestamp));
    }

    public void PushSilence(long frames, long timestamp)
    {
        if (frames > 0)
            Enqueue(new StreamSegment(null, frames, timestamp));
    }

    /// <summary>Отдаёт кадры с масштабированием громкости. Если add — накладывает, иначе заменяет.</summary>
    public void Read(Span<float> destination, int frames, float gain, bool add)
    {
        // frames must not exceed Frames, or Peek on the emptied queue throws.
        var written = 0;
        while (written < frames)
        {
            var head = _segments.Peek();
            var count = (int)Math.Min(frames - written, head.Frames - head.Offset);
            var target = destination.Slice(written * 2, count * 2);

            // A silent segment leaves the target untouched when adding and zeroes it when
            // replacing.
            if (head.Data is { } data)
                Copy(data.AsSpan((int)head.Offset * 2, count * 2), target, gain, add);
            else if (!add)
                target.Clear();

            Advance(head, count);
            written += count;
        }
    }

    /// <summary>Отбрасывает кадры с начала. Используется выравниванием каналов.</summary>
    public void Skip(long frames)
    {
        // Stops quietly when the queue runs out, so asking for more than Frames is allowed.
        while (frames > 0 && _segments.Count > 0)
        {
            var head = _segments.Peek();
            var count = Math.Min(frames, head.Frames - head.Offset);
            Advance(head, count);
            frames -= count;
        }
    }

    private void Enqueue(StreamSegment segment)
    {
        _segments.Enqueue(segment);
        _frames += segment.Frames;
    }

    private void Advance(StreamSegment head, long count)
    {
        head.Offset += count;
        _frames -= count;
        // A fully read segment is removed, so the head always has unread frames.
        if (head.Offset >= head.Frames)
            _segments.Dequeue();
    }

    private static void Copy(ReadOnlySpan<float> source, Span<float> target, float gain, bool add)
    {
        if (add)
        {
            for (var i = 0; i < source.Length; i++)
                target[i] += source[i] * gain;
            return;
        }

        if (gain == 1f)
        {
            source.CopyTo(target);
            return;
        }

        for (var i = 0; i < source.Length; i++)
            target[i] = source[i] * gain;
    }
}

/// <summary>Кадры сегмента, его отметка времени и ход чтения.</summary>
internal sealed class StreamSegment
{
    /// <summary>
    /// frames counts stereo frames. Data, when present, holds at least twice as many floats.
    /// </summary>
    public StreamSegment(float[]? data, long frames, long timestamp)
    {
        Data = data;
        Frames = frames;
        Timestamp = timestamp;
    }

    /// <summary>null — тишина на длину Frames, массив не выделяется.</summary>
    public float[]? Data { get; }
    public long Frames { get; }
    public long Timestamp { get; }
    /// <summary>
    /// Frames already read from this segment. Only StreamBuffer moves it.
    /// </summary>
    public long Offset { get; set; }
}
