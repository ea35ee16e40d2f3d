using PerfectAudioshots.Types;

namespace PerfectAudioshots.Audio;

/// <summary>
/// Кольцо предзаписи: хранит последние секунды потока, добавляет фактически записанные
/// кадры, а разрывы между отметками времени заполняются тишиной на настоящей длине.
/// </summary>
public sealed class RingBuffer
{
    /// <summary>Разрыв короче этого считается дрожанием отметок и не заполняется,
    /// начиная с него заполняется тишиной на всю длину.</summary>
    private const long GapThresholdTicks = 200_000; // 20 мс

    /// <summary>
    /// Interleaved stereo for _capacity frames. Absolute frame n lives at n % _capacity.
    /// </summary>
    private readonly float[] _data;
    private readonly int _capacity;
    private long _written; // всего записанных кадров
    /// <summary>
    /// Timestamp just past the last stored frame. The next gap is measured from it.
    /// </summary>
    private long _end;
    private bool _hasEnd;
    private readonly object _lock = new();

    /// <summary>
    /// At least one second is kept even for zero or negative seconds. Seconds still reports the
    /// value given.
    /// </summary>
    public RingBuffer(int seconds)
    {
        _capacity = Math.Max(1, seconds) * AudioFormat.SampleRate;
        _data = new float[_capacity * AudioFormat.Channels];
        Seconds = seconds;
    }

    public int Seconds { get; }
    public int CapacityFrames => _capacity;

    /// <summary>Сколько кадров записано за всё время.</summary>
    public long Position { get { lock (_lock) return _written; } }

    /// <summary>Записывает фактические кадры. Разрыв от конца прошлой записи до отметки
    /// заполняется тишиной.</summary>
    public void Write(ReadOnlySpan<float> frames, long timestamp)
    {
        var count = frames.Length / AudioFormat.Channels;
        if (count == 0)
            return;

        // Gap fill, store and end update share one lock, so a reader sees a gap together with the
        // frames after it.
        lock (_lock)
        {
            FillGap(timestamp);
            Store(frames);
            SetEnd(timestamp, count);
        }
    }

    /// <summary>Записывает интервал тишины заданной длины в кадрах без копирования данных.</summary>
    public void WriteSilence(long frames, long timestamp)
    {
        if (frames <= 0)
            return;

        lock (_lock)
        {
            FillGap(timestamp);
            StoreSilence(frames);
            SetEnd(timestamp, frames);
        }
    }

    public PrefixSnapshot? TakeLast(int seconds)
    {
        lock (_lock)
        {
            // Taking 5 s after 20 s written asks for frames 720,000 to 960,000. Less comes back if
            // the ring holds less. End lets the consumer derive the start from the length.
            var frames = Read(_written - seconds * (long)AudioFormat.SampleRate, _written);
            return frames.Length == 0 ? null : new PrefixSnapshot(frames, _end);
        }
    }

    /// <summary>Чтение по абсолютным позициям записи: то, что старее хранимого хвоста,
    /// уже перезаписано, и результат выходит короче запрошенного.</summary>
    public float[] Read(long from, long to)
    {
        lock (_lock)
        {
            // Clamped to the retained window: the last _capacity frames, never below 0.
            from = Math.Max(from, Math.Max(0, _written - _capacity));
            to = Math.Min(to, _written);
            if (to <= from)
                return Array.Empty<float>();

            var length = (int)(to - from);
            var start = (int)(from % _capacity);
            // A read may wrap. The first part runs to the array end, the rest from index 0.
            var first = Math.Min(length, _capacity - start);
            var result = new float[length * AudioFormat.Channels];
            _data.AsSpan(start * AudioFormat.Channels, first * AudioFormat.Channels)
                .CopyTo(result);
            _data.AsSpan(0, (length - first) * AudioFormat.Channels)
                .CopyTo(result.AsSpan(first * AudioFormat.Channels));
            return result;
        }
    }

    private void FillGap(long timestamp)
    {
        // Nothing is filled before the first write, for jitter under 20 ms, or when the timestamp
        // is behind the end.
        if (!_hasEnd || timestamp - _end < GapThresholdTicks)
            return;

        // A 100 ms gap adds 4,800 silent frames, so positions keep pace with real time.
        StoreSilence(AudioClock.ToFrames(timestamp - _end));
    }

    private void Store(ReadOnlySpan<float> frames)
    {
        var total = frames.Length / AudioFormat.Channels;
        // _written advances by the full length even when only the tail fits.
        var writeEnd = _written + total;

        // A block longer than the ring keeps only its last _capacity frames, which is all the ring
        // can hold.
        if (total > _capacity)
        {
            frames = frames.Slice((total - _capacity) * AudioFormat.Channels,
                _capacity * AudioFormat.Channels);
            total = _capacity;
        }

        // Start of the kept tail, so absolute frame p still lands at p % _capacity.
        var start = (int)((writeEnd - total) % _capacity);
        var first = Math.Min(total, _capacity - start);

        frames.Slice(0, first * AudioFormat.Channels)
            .CopyTo(_data.AsSpan(start * AudioFormat.Channels));
        frames.Slice(first * AudioFormat.Channels)
            .CopyTo(_data.AsSpan(0));

        _written = writeEnd;
    }

    private void StoreSilence(long frames)
    {
        var writeEnd = _written + frames;
        // At most one full ring is cleared. A longer silence only advances _written further.
        var count = (int)Math.Min(frames, _capacity);
        var start = (int)((writeEnd - count) % _capacity);
        var first = Math.Min(count, _capacity - start);
        _data.AsSpan(start * AudioFormat.Channels, first * AudioFormat.Channels).Clear();
        _data.AsSpan(0, (count - first) * AudioFormat.Channels).Clear();
        _written = writeEnd;
    }

    private void SetEnd(long timestamp, long frames)
    {
        // The next gap is measured from this write's own timestamp plus its duration.
        _end = timestamp + AudioClock.FromFrames(frames);
        _hasEnd = true;
    }
}
