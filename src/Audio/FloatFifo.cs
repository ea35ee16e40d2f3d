namespace PerfectAudioshots.Audio;

/// <summary>
/// Кольцевая очередь отсчётов одного потока. Запись, которая не помещается, увеличивает ёмкость.
/// </summary>
public sealed class FloatFifo
{
    private float[] _data;
    private int _head;

    public FloatFifo(int capacity) => _data = new float[capacity];

    /// <summary>Сколько отсчётов ждёт чтения.</summary>
    public int Count { get; private set; }

    public void Write(ReadOnlySpan<float> samples)
    {
        if (Count + samples.Length > _data.Length)
            Grow(Count + samples.Length);
        // The write may wrap: the first part runs to the array end, the rest from index 0.
        var tail = (_head + Count) % _data.Length;
        var first = Math.Min(samples.Length, _data.Length - tail);
        samples[..first].CopyTo(_data.AsSpan(tail));
        samples[first..].CopyTo(_data);
        Count += samples.Length;
    }

    /// <summary>Отдаёт не больше, чем помещается в buffer, и возвращает число отданных отсчётов.</summary>
    public int Read(Span<float> buffer)
    {
        var count = Math.Min(buffer.Length, Count);
        var first = Math.Min(count, _data.Length - _head);
        _data.AsSpan(_head, first).CopyTo(buffer);
        _data.AsSpan(0, count - first).CopyTo(buffer[first..]);
        _head = (_head + count) % _data.Length;
        Count -= count;
        return count;
    }

    /// <summary>At least doubles, so a stream of growing writes copies its data only a few times.</summary>
    private void Grow(int needed)
    {
        var count = Count;
        var data = new float[Math.Max(needed, _data.Length * 2)];
        // Reading out lays the pending samples from index 0 of the new array.
        Read(data);
        _data = data;
        _head = 0;
        Count = count;
    }
}
