using System.Buffers;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Audio;

/// <summary>
/// Передача кадров от потоков захвата потоку записи дорожки. Ёмкость ограничена: звук сверх неё
/// отбрасывается и встаёт в очередь тишиной той же длины, так что время дорожки не сбивается.
/// </summary>
public sealed class FrameQueue
{
    private readonly object _lock = new();
    private readonly Queue<SampleChunk> _chunks = new();
    /// <summary>Samples the queue may hold: seconds of 48 kHz stereo for each slot (side).</summary>
    private readonly long _capacity;
    /// <summary>Dropped frames, indexed by CaptureKind.</summary>
    private readonly long[] _dropped = new long[2];
    private long _held;
    private bool _completed;

    public FrameQueue(int seconds, int slots) =>
        _capacity = (long)seconds * AudioFormat.SampleRate * AudioFormat.Channels * slots;

    /// <summary>Очередь закрыта и всё из неё забрано.</summary>
    public bool IsDrained
    {
        get
        {
            lock (_lock)
                return _completed && _chunks.Count == 0;
        }
    }

    /// <summary>Копирует стереокадры в массив из пула; если места нет, ставит тишину их длины.</summary>
    public void Add(CaptureKind kind, ReadOnlySpan<float> frames, long timestamp)
    {
        lock (_lock)
        {
            if (_completed || frames.IsEmpty)
                return;
            if (_held + frames.Length > _capacity)
            {
                _dropped[(int)kind] += frames.Length / 2;
                Enqueue(new SampleChunk(kind, null, frames.Length, timestamp));
                return;
            }
            var data = ArrayPool<float>.Shared.Rent(frames.Length);
            frames.CopyTo(data);
            _held += frames.Length;
            Enqueue(new SampleChunk(kind, data, frames.Length, timestamp));
        }
    }

    /// <summary>Тишина без данных: Data null, Count — число отсчётов, кадры × 2.</summary>
    public void AddSilence(CaptureKind kind, long frames, long timestamp)
    {
        lock (_lock)
        {
            if (!_completed && frames > 0)
                Enqueue(new SampleChunk(kind, null, (int)(frames * 2), timestamp));
        }
    }

    /// <summary>Ждёт блок не дольше timeoutMs; false, если его нет.</summary>
    public bool TryTake(int timeoutMs, out SampleChunk chunk)
    {
        lock (_lock)
        {
            // One reader per queue, and every Add or Complete pulses, so a single wait is enough.
            if (_chunks.Count == 0 && !_completed && timeoutMs > 0)
                Monitor.Wait(_lock, timeoutMs);
            if (!_chunks.TryDequeue(out chunk))
                return false;
            if (chunk.Data is not null)
                _held -= chunk.Count;
            return true;
        }
    }

    /// <summary>Больше ничего не добавляется; ждущий читатель просыпается.</summary>
    public void Complete()
    {
        lock (_lock)
        {
            _completed = true;
            Monitor.PulseAll(_lock);
        }
    }

    /// <summary>Возвращает массив блока в пул; читатель вызывает это, скопировав данные.</summary>
    public static void Release(SampleChunk chunk)
    {
        if (chunk.Data is { } data)
            ArrayPool<float>.Shared.Return(data);
    }

    /// <summary>Сколько кадров этой стороны заменено тишиной из-за переполнения.</summary>
    public long Dropped(CaptureKind kind)
    {
        lock (_lock)
            return _dropped[(int)kind];
    }

    private void Enqueue(SampleChunk chunk)
    {
        _chunks.Enqueue(chunk);
        Monitor.PulseAll(_lock);
    }
}
