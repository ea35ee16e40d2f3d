using PerfectAudioshots.Types;

namespace PerfectAudioshots.Audio;

/// <summary>
/// Сведение двух источников в один поток: наложение при перекрытии, пауза (тишина) для источника,
/// не пришедшего к назначенному моменту. Отвязан от воспроизведения и кодирования.
/// </summary>
public sealed class TwoSourceMixer
{
    /// <summary>Допустимое расхождение начал источников: в его пределах они сводятся как есть,
    /// без сдвига.</summary>
    public const int ToleranceFrames = 480; // 10 мс
    /// <summary>Сколько максимум ждать опоздавший источник.</summary>
    public const long MaxWaitTicks = AudioClock.TicksPerSecond;

    /// <summary>
    /// Output is the time reference. Input is trimmed or waited for to line up with it.
    /// </summary>
    private readonly StreamBuffer _output = new();
    private readonly StreamBuffer _input = new();
    private readonly float _inputGain;
    /// <summary>
    /// Timestamp just past the last frame given out. It is meaningful only once _started is set.
    /// </summary>
    private long _cursor;
    private bool _started;

    public TwoSourceMixer(float inputGain) => _inputGain = inputGain;

    /// <summary>Кадров, отброшенных из-за расхождения: при накоплении в живой записи
    /// каждый такой отброс — потеря реального материала.</summary>
    public long DroppedFrames { get; private set; }

    /// <summary>Кадров, отданных одним источником без пары.</summary>
    public long AloneFrames { get; private set; }

    /// <summary>Копирует кадры источника в его очередь.</summary>
    public void Push(CaptureKind kind, ReadOnlySpan<float> frames, long timestamp) =>
        Buffer(kind).Push(frames, timestamp);

    /// <summary>Передаёт массив кадров источника во владение, без копирования.</summary>
    public void PushOwned(CaptureKind kind, float[] frames, long timestamp) =>
        Buffer(kind).PushOwned(frames, timestamp);

    public void PushSilence(CaptureKind kind, long frames, long timestamp) =>
        Buffer(kind).PushSilence(frames, timestamp);

    /// <summary>Отдаёт очередную порцию сведения, возвращает записанное число элементов, 0 — если
    /// отдать пока нечего. Один источник без пары отдаётся, только когда второй опоздал больше
    /// чем на MaxWaitTicks или когда поток завершается (final).</summary>
    public int Mix(Span<float> destination, long now, bool final)
    {
        // destination is interleaved stereo, so capacity is in frames, while the return value is
        // in samples.
        var capacity = destination.Length / 2;
        if (capacity == 0)
            return 0;

        while (true)
        {
            // Stale frames are dropped first, so the heads compared below are still worth mixing.
            DropStale(_output);
            DropStale(_input);

            var hasOutput = _output.Frames > 0;
            var hasInput = _input.Frames > 0;
            if (hasOutput && hasInput)
            {
                // Positive means input starts later. Input 20 ms behind output gives 960 frames,
                // over the 480 tolerance, so up to 960 output frames go out alone first.
                var offset = AudioClock.ToFrames(_input.HeadTimestamp - _output.HeadTimestamp);
                if (offset >= -ToleranceFrames)
                {
                    if (offset > ToleranceFrames)
                        return Alone(_output, 1f, destination, Math.Min(Math.Min(offset, _output.Frames), capacity));
                    // Within ±480 frames both are mixed as if aligned, for as many frames as both
                    // hold.
                    return Both(destination, (int)Math.Min(Math.Min(_output.Frames, _input.Frames), capacity));
                }

                // Вход начинается раньше выхода: лишние кадры входа отбрасываются,
                // чтобы выровнять начала.
                Drop(_input, -offset);
                // After trimming, the heads are compared again.
                continue;
            }

            if (!hasOutput && !hasInput)
                return 0;

            var buffer = hasOutput ? _output : _input;
            // Without final, only the part older than now minus one second is released. A head 1.2
            // s old gives 200 ms, 9,600 frames.
            var limit = final ? buffer.Frames : AudioClock.ToFrames(now - MaxWaitTicks - buffer.HeadTimestamp);
            if (limit <= 0)
                return 0;

            return Alone(buffer, hasOutput ? 1f : _inputGain, destination,
                Math.Min(Math.Min(limit, buffer.Frames), capacity));
        }
    }

    // Наложение обоих источников: выход копируется, вход добавляется со своим усилением.
    private int Both(Span<float> destination, int frames)
    {
        // Taken before reading, because reading moves the head.
        var start = _output.HeadTimestamp;
        _output.Read(destination, frames, 1f, add: false);
        _input.Read(destination, frames, _inputGain, add: true);
        Advance(start, frames);
        return frames * 2;
    }

    // Отдача одного источника без пары.
    private int Alone(StreamBuffer source, float gain, Span<float> destination, long frames)
    {
        var count = (int)frames;
        var start = source.HeadTimestamp;
        source.Read(destination, count, gain, add: false);
        AloneFrames += count;
        Advance(start, count);
        return count * 2;
    }

    private void Advance(long start, int frames)
    {
        _cursor = start + AudioClock.FromFrames(frames);
        _started = true;
    }

    /// <summary>Отбрасывает кадры источника, которые старее уже отданного момента больше,
    /// чем на допуск.</summary>
    private void DropStale(StreamBuffer source)
    {
        // Before the first output there is no cursor, so nothing counts as stale.
        if (!_started || source.Frames == 0)
            return;

        var behind = AudioClock.ToFrames(_cursor - source.HeadTimestamp);
        // A cursor 30 ms past a source head is 1,440 frames, over the tolerance, so all 1,440 are
        // dropped and counted.
        if (behind > ToleranceFrames)
            Drop(source, behind);
    }

    private void Drop(StreamBuffer source, long frames)
    {
        var dropped = Math.Min(frames, source.Frames);
        source.Skip(dropped);
        DroppedFrames += dropped;
    }

    private StreamBuffer Buffer(CaptureKind kind) =>
        kind == CaptureKind.Output ? _output : _input;
}
