using PerfectAudioshots.Audio;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Core;

/// <summary>
/// Посредник между захватчиком и общей очередью записи: кадры до начала и после остановки
/// срезаются по времени, а пропуски в начале и в конце дорожки заполняются тишиной.
/// </summary>
internal sealed class QueueConsumer : IFrameConsumer
{
    /// <summary>Отметка начала: писать с первого же кадра, без тишины перед ним.</summary>
    public const long FromFirstFrame = long.MinValue;

    private const long NotStopped = long.MaxValue;
    private readonly FrameQueue _queue;
    private readonly CaptureKind _kind;
    private readonly TaskCompletionSource _reached = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Action<string> _failed;
    private readonly object _lock = new();
    private long _startAt;
    private long _stopAt = NotStopped;
    private long _end;
    private long _leadFrames;
    private long _tailFrames;
    private bool _accepted;
    private bool _closed;

    public QueueConsumer(FrameQueue queue, CaptureKind kind, long startAt, Action<string> failed)
    {
        _queue = queue;
        _kind = kind;
        _startAt = startAt;
        _failed = failed;
    }

    /// <summary>Завершается, когда кадры дошли до момента остановки или источник отказал.</summary>
    public Task Reached => _reached.Task;

    /// <summary>Сколько тишины добавлено в начале и в конце дорожки.</summary>
    public string Summary
    {
        get
        {
            var track = _kind == CaptureKind.Output ? "аудиокарта" : "микрофон";
            lock (_lock) return $"{track}: тишина в начале {Ms(_leadFrames)} мс, в конце {Ms(_tailFrames)} мс";
        }
    }

    public void StartAt(long timestamp)
    {
        lock (_lock) _startAt = timestamp;
    }

    public void StopAt(long timestamp)
    {
        lock (_lock)
        {
            _stopAt = timestamp;
            // Кадры могли прийти раньше самой просьбы: тогда запись уже дошла до её момента.
            if (_accepted && _end >= timestamp) _reached.TrySetResult();
        }
    }

    public void OnFrames(ReadOnlySpan<float> frames, long timestamp)
    {
        lock (_lock)
        {
            if (Accept(frames.Length / 2, timestamp) is not { } span) return;
            // Two floats per frame, so the frame span is doubled to index samples; the timestamp
            // moves forward by the frames cut from the front.
            _queue.Add(_kind, frames.Slice((int)(span.First * 2), (int)((span.Last - span.First) * 2)),
                timestamp + AudioClock.FromFrames(span.First));
        }
    }

    /// <summary>Тишина от источника передаётся в очередь как пропуск нужной длины.</summary>
    public void OnSilence(long frames, long timestamp)
    {
        lock (_lock)
        {
            if (Accept(frames, timestamp) is not { } span) return;
            _queue.AddSilence(_kind, span.Last - span.First, timestamp + AudioClock.FromFrames(span.First));
        }
    }

    public void OnSourceFailed(string message)
    {
        _reached.TrySetResult();
        _failed(message);
    }

    /// <summary>
    /// Прекращает приём кадров и дописывает тишину до момента остановки, если кадры до него не дошли.
    /// </summary>
    public void Close()
    {
        lock (_lock)
        {
            if (_closed) return;
            _closed = true;
            // Tail silence is added only if a stop was requested and the frames ended before it.
            if (_accepted && _stopAt != NotStopped && _stopAt > _end)
            {
                _tailFrames = AudioClock.ToFrames(_stopAt - _end);
                _queue.AddSilence(_kind, _tailFrames, _end);
            }
        }
    }

    /// <summary>
    /// Assumes 48 kHz: 4800 frames give 100 ms.
    /// </summary>
    private static long Ms(long frames) => frames * 1000 / AudioFormat.SampleRate;

    /// <summary>Какую часть кадров взять: срезает начало до старта и хвост после остановки.</summary>
    private FrameSpan? Accept(long count, long timestamp)
    {
        // Frames earlier than the start are cut from the front, but never more than the block
        // holds.
        var lead = timestamp < _startAt ? Math.Min(count, AudioClock.ToFrames(_startAt - timestamp)) : 0;
        var last = count;
        // After Close, every later frame is dropped.
        if (_closed) return null;
        if (_stopAt != NotStopped)
        {
            // The cut point is clamped to 0…count, so a block that starts after the stop yields
            // nothing.
            last = Math.Clamp(AudioClock.ToFrames(_stopAt - timestamp), 0L, count);
            if (timestamp + AudioClock.FromFrames(count) >= _stopAt) _reached.TrySetResult();
        }
        // An empty or fully cut block is dropped and does not count as accepted.
        if (last <= lead) return null;
        var start = timestamp + AudioClock.FromFrames(lead);
        // Lead silence is written once, before the first accepted frame, and only when a real
        // start time was given.
        if (!_accepted && _startAt != FromFirstFrame && start > _startAt)
        {
            _leadFrames = AudioClock.ToFrames(start - _startAt);
            _queue.AddSilence(_kind, _leadFrames, _startAt);
        }
        _accepted = true;
        // _end is the time just after the last accepted frame; StopAt and Close compare the stop
        // time against it.
        _end = start + AudioClock.FromFrames(last - lead);
        return new FrameSpan(lead, last);
    }
}
