using System.Numerics;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Audio;

/// <summary>
/// Убирает сигналы программы из захвата петлёй одного источника: кадры под сигналом
/// задерживаются, пока сигнал не доиграет, затем сигнал вычитается там, где он лучше всего
/// совпал с захваченным звуком, и всё задержанное отдаётся по порядку. Вызывается под
/// блокировкой источника.
/// </summary>
public sealed class CueCanceller(CueRegistry registry)
{
    /// <summary>Наибольшая задержка начала воспроизведения после регистрации: 250 мс.</summary>
    private const int MaxLagFrames = 12_000;

    /// <summary>Held audio in order; Data null marks silence of Count / 2 frames.</summary>
    private readonly List<SampleChunk> _held = [];
    private long _heldEnd;

    public bool IsHolding => _held.Count > 0;

    /// <summary>Задерживает кадры, если на устройстве открыт сигнал или уже что-то задержано.</summary>
    public bool HoldFrames(string? deviceId, ReadOnlySpan<float> frames, long timestamp)
    {
        if (!ShouldHold(deviceId, frames.Length / 2, timestamp)) return false;
        Add(new SampleChunk(CaptureKind.Output, frames.ToArray(), frames.Length, timestamp));
        return true;
    }

    /// <summary>То же для разрыва, заполняемого тишиной.</summary>
    public bool HoldSilence(string? deviceId, long frames, long timestamp)
    {
        if (!ShouldHold(deviceId, frames, timestamp)) return false;
        Add(new SampleChunk(CaptureKind.Output, null, (int)(frames * 2), timestamp));
        return true;
    }

    /// <summary>
    /// Once every signal under the held audio has finished and the held audio reaches past its
    /// end, takes the signals out and gives everything back; otherwise null.
    /// </summary>
    public List<SampleChunk>? TryRelease(string? deviceId)
    {
        var cues = Overlapping(deviceId);
        return cues.Any(cue => !cue.Finished || cue.End > _heldEnd) ? null : Release(cues);
    }

    /// <summary>Отдаёт всё задержанное сразу (захват останавливается).</summary>
    public List<SampleChunk> Flush(string? deviceId) => Release(Overlapping(deviceId));

    public void Discard() => _held.Clear();

    private bool ShouldHold(string? deviceId, long frames, long timestamp) =>
        IsHolding || deviceId is not null
            && registry.Overlapping(deviceId, timestamp, timestamp + AudioClock.FromFrames(frames)).Count > 0;

    private void Add(SampleChunk chunk)
    {
        _held.Add(chunk);
        _heldEnd = Math.Max(_heldEnd, chunk.Timestamp + AudioClock.FromFrames(chunk.Count / 2));
    }

    private List<(CueInterval Cue, long End, bool Finished)> Overlapping(string? deviceId) =>
        deviceId is null || !IsHolding ? [] : registry.Overlapping(deviceId, _held[0].Timestamp, _heldEnd);

    private List<SampleChunk> Release(List<(CueInterval Cue, long End, bool Finished)> cues)
    {
        foreach (var (cue, end, finished) in cues) Cancel(cue, end, finished);
        List<SampleChunk> released = [.. _held];
        _held.Clear();
        return released;
    }

    /// <summary>
    /// Subtracts the signal as the player played it (samples × gains) at the lag after Start where
    /// it correlates best with the held audio, which minimises the energy left. If even the best
    /// match is too weak for the subtraction to lower the energy, the signal is not in the capture
    /// and nothing changes.
    /// </summary>
    private void Cancel(CueInterval cue, long end, bool finished)
    {
        if (cue.LeftGain == 0 && cue.RightGain == 0) return;
        var played = new float[cue.Samples.Length / 2 * 2];
        for (var i = 0; i < played.Length; i += 2)
        {
            played[i] = cue.Samples[i] * cue.LeftGain;
            played[i + 1] = cue.Samples[i + 1] * cue.RightGain;
        }
        var frames = played.Length / 2;
        // An unfinished signal (capture stopping) may still have started anywhere in the window.
        var slack = finished ? AudioClock.ToFrames(end - cue.Start) - frames : MaxLagFrames;
        var lags = (int)Math.Clamp(slack, 0, MaxLagFrames) + 1;
        // Stream position of Start, counted in held frames from the first held chunk.
        var first = AudioClock.ToFrames(cue.Start - _held[0].Timestamp);

        var window = new float[(frames + lags - 1) * 2];
        foreach (var (data, at, position, count) in Parts(first, frames + lags - 1))
            data.AsSpan(at, count).CopyTo(window.AsSpan(position));
        var (best, bestScore) = (0, 0f);
        for (var lag = 0; lag < lags; lag++)
        {
            var score = Dot(window.AsSpan(lag * 2, played.Length), played);
            if (score > bestScore) (best, bestScore) = (lag, score);
        }
        if (bestScore <= Dot(played, played) / 2) return;

        foreach (var (data, at, position, count) in Parts(first + best, frames))
            for (var i = 0; i < count; i++) data[at + i] -= played[position + i];
    }

    /// <summary>
    /// Held sample data overlapping stream frames [first, first + frames): the chunk array, the
    /// float offset in it, the float offset within the range and the float count.
    /// </summary>
    private IEnumerable<(float[] Data, int At, int Position, int Count)> Parts(long first, int frames)
    {
        var start = -first;
        foreach (var chunk in _held)
        {
            var length = chunk.Count / 2;
            var from = Math.Max(0, start);
            var to = Math.Min(frames, start + length);
            if (chunk.Data is { } data && to > from)
                yield return (data, (int)(from - start) * 2, (int)from * 2, (int)(to - from) * 2);
            start += length;
        }
    }

    private static float Dot(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        var sum = Vector<float>.Zero;
        var i = 0;
        for (; i <= a.Length - Vector<float>.Count; i += Vector<float>.Count)
            sum += new Vector<float>(a[i..]) * new Vector<float>(b[i..]);
        var total = Vector.Sum(sum);
        for (; i < a.Length; i++) total += a[i] * b[i];
        return total;
    }
}
