/*
 * Serves a fixed float array in successive reads, tracking the read position between calls.
 */
namespace PerfectAudioshots.Audio;

/// <summary>
/// Отдаёт готовый стереоблок кадров порциями, всегда целыми парами отсчётов.
/// </summary>
public sealed class ArrayFrameSource : IFrameSource
{
    private readonly float[] _data;
    private int _position;

    public ArrayFrameSource(float[] data)
    {
        _data = data;
    }

    public int Channels => 2;

    public int Read(Span<float> buffer)
    {
        // Odd buffers lose their last slot: 5 floats with 10 left copies 4; exhausted data returns
        // 0.
        var count = Math.Min(buffer.Length - buffer.Length % 2, _data.Length - _position);
        _data.AsSpan(_position, count).CopyTo(buffer);
        _position += count;
        return count;
    }
}
