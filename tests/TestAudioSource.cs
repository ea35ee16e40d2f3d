using PerfectAudioshots.Audio;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Tests;

/// <summary>
/// Test double of a capture device: pushes stereo frames with AudioClock timestamps to its
/// subscribers under its lock, and runs the attached callback under that lock, as CaptureSource does.
/// </summary>
public sealed class TestAudioSource(CaptureKind kind = CaptureKind.Output, string deviceName = "Test device",
    int deviceChannels = 2) : IAudioSource
{
    private readonly object _lock = new();
    private IFrameConsumer[] _consumers = [];

    public CaptureKind Kind => kind;

    public string DeviceName => deviceName;

    public int DeviceChannels => deviceChannels;

    public int Subscribers
    {
        get
        {
            lock (_lock)
                return _consumers.Length;
        }
    }

    public IDisposable Subscribe(IFrameConsumer consumer, Action? attached = null)
    {
        lock (_lock)
        {
            _consumers = [.. _consumers, consumer];
            attached?.Invoke();
        }
        return new DisposableAction(() =>
        {
            lock (_lock)
                _consumers = [.. _consumers.Where(item => item != consumer)];
        });
    }

    public void Push(ReadOnlySpan<float> frames, long timestamp)
    {
        lock (_lock)
            foreach (var consumer in _consumers)
                consumer.OnFrames(frames, timestamp);
    }

    public void Fail(string message)
    {
        lock (_lock)
            foreach (var consumer in _consumers)
                consumer.OnSourceFailed(message);
    }

    /// <summary>Interleaved stereo sine of the given length, with its own amplitude on each side.</summary>
    public static float[] Tone(int frames, float left, float right, double hertz = 440)
    {
        var samples = new float[frames * 2];
        for (var f = 0; f < frames; f++)
        {
            var value = (float)Math.Sin(2 * Math.PI * hertz * f / AudioFormat.SampleRate);
            samples[f * 2] = value * left;
            samples[f * 2 + 1] = value * right;
        }
        return samples;
    }
}
