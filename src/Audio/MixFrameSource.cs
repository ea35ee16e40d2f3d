using PerfectAudioshots.Types;

namespace PerfectAudioshots.Audio;

/// <summary>
/// Сводит два канала из очереди в один поток: наложение при перекрытии и пауза, когда канал не
/// пришёл к назначенному моменту. Предыстория буфера, если она была, идёт первой.
/// </summary>
public sealed class MixFrameSource : IFrameSource
{
    private const int WaitMs = 50;

    private readonly FrameQueue _queue;
    private readonly TwoSourceMixer _mixer;

    public MixFrameSource(FrameQueue queue, float inputGain, PrefixSnapshot? prefix = null)
    {
        _queue = queue;
        _mixer = new TwoSourceMixer(inputGain);
        // The prefix is handed over as output without copying. Its timestamp is End minus its
        // length: 240,000 frames at 48 kHz start 5 s before End.
        if (prefix is not null)
            _mixer.PushOwned(CaptureKind.Output, prefix.Frames, prefix.End - AudioClock.FromFrames(prefix.Frames.Length / 2));
    }

    public int Channels => 2;

    /// <summary>Сам сводчик, из него читаются счётчики расхождений и потерь.</summary>
    public TwoSourceMixer Mixer => _mixer;

    public int Read(Span<float> buffer)
    {
        // Наружу отдаётся только целое число кадров.
        var frames = buffer[..(buffer.Length - buffer.Length % 2)];
        if (frames.IsEmpty)
            throw new ArgumentException("Буфер меньше одного кадра.", nameof(buffer));

        while (true)
        {
            // Сначала принимается всё, что уже лежит в очереди, и только потом идёт сведение.
            if (_queue.TryTake(0, out var chunk)) { Accept(chunk); continue; }

            // IsDrained is read before mixing. final then lets the mixer release an unpaired
            // source at once instead of waiting out MaxWaitTicks.
            var drained = _queue.IsDrained;
            var read = _mixer.Mix(frames, AudioClock.Now, final: drained);
            if (read > 0)
                return read;
            if (drained)
                return 0;

            // Nothing to mix yet: wait up to 50 ms, then retry whether a chunk came or not, so the
            // one-second wait for a late source is checked against the clock again.
            if (_queue.TryTake(WaitMs, out chunk))
                Accept(chunk);
        }
    }

    private void Accept(SampleChunk chunk)
    {
        if (chunk.Data is { } data)
            _mixer.Push(chunk.Kind, data.AsSpan(0, chunk.Count), chunk.Timestamp);
        else
            _mixer.PushSilence(chunk.Kind, chunk.Count / 2, chunk.Timestamp);
        // Push has copied the data by now, so the chunk can go back to the queue.
        FrameQueue.Release(chunk);
    }
}
