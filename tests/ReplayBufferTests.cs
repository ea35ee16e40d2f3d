/*
 * Tests ReplayBuffer, a ring holding the latest seconds of one IAudioSource. ConfigureAsync
 * switches it on or off with a length and a source. It keeps the same ring only when neither
 * changed and the source has not failed. TakePrefix returns audio only while the ring's own source
 * is delivering. A RecordingSession given the buffer and PrefixSeconds starts its file with that
 * many seconds of the ring, joined to the live audio.
 */
using PerfectAudioshots.Audio;
using PerfectAudioshots.Core;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Tests;

public sealed class ReplayBufferTests : IDisposable
{
    private const int Second = AudioFormat.SampleRate;
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "replay-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task LastSecondsComeBackAndStartTheRecording()
    {
        var source = new TestAudioSource();
        using var buffer = new ReplayBuffer();
        await buffer.ConfigureAsync(true, 3, source);
        var (earlier, last, live) = (TestAudioSource.Tone(Second, 0.2f, 0.2f),
            TestAudioSource.Tone(3 * Second, 0.6f, 0.3f, 1000), TestAudioSource.Tone(Second / 2, 0.4f, 0.4f, 660));
        // Audio is stamped five seconds in the past: one second of earlier at start, then three
        // seconds of last from start + 1 s.
        var start = AudioClock.Now - 5 * AudioClock.TicksPerSecond;
        source.Push(earlier, start);
        source.Push(last, start + AudioClock.TicksPerSecond);

        // Four seconds went into a three-second ring: asked for four, it gives back its three.
        Assert.Equal(last, buffer.TakePrefix(source, 4)!.Frames);

        var session = new RecordingSession(new SessionOptions
        {
            Mode = RecordingMode.Output,
            Folder = _folder,
            FallbackFolder = _folder,
            StartTime = DateTime.Now,
            StartAt = AudioClock.Now,
            OutputSource = source,
            Replay = buffer,
            PrefixSeconds = 2,
            CreateSink = path => new WavSink(path),
            Transcoder = new FileTranscoder(),
        });
        session.Start();
        // Live audio starts at start + 4 s, exactly where last ends, so prefix and live join
        // without a gap. The stop half a second later ends with the live audio.
        var liveAt = start + 4 * AudioClock.TicksPerSecond;
        session.StopAt(liveAt + AudioClock.FromFrames(Second / 2));
        source.Push(live, liveAt);
        await session.StopAsync();
        var result = await session.Completion;

        // Dropping the first second of last (Second × Channels floats) leaves the two prefix
        // seconds, followed by all of live.
        float[] expected = [.. last[(Second * AudioFormat.Channels)..], .. live];
        var samples = RecordingSessionTests.ReadWav(Assert.Single(result.Files)).Samples;
        Assert.Equal(expected.Length, samples.Length);
        Assert.True(expected.Zip(samples, (e, a) => Math.Abs(e - a)).Max() < 1e-3f);
    }

    [Fact]
    public async Task SwitchedOffGivesNullAndUnsubscribes()
    {
        var source = new TestAudioSource();
        using var buffer = new ReplayBuffer();
        await buffer.ConfigureAsync(true, 5, source);
        source.Push(TestAudioSource.Tone(Second, 0.5f, 0.5f), AudioClock.Now);

        // Switching off drops the ring and its subscription, so TakePrefix gives null and the
        // source has no subscribers.
        await buffer.ConfigureAsync(false, 5, source);

        Assert.Null(buffer.TakePrefix(source, 5));
        Assert.False(buffer.IsEnabled);
        Assert.Equal(0, source.Subscribers);
    }

    [Fact]
    public async Task PrefixOnlyFromOwnSourceWhileItDeliversAudio()
    {
        var source = new TestAudioSource();
        using var buffer = new ReplayBuffer();
        var changes = 0;
        buffer.StateChanged += () => changes++;
        await buffer.ConfigureAsync(true, 5, source);
        // Switched on but before any audio arrives, even its own source gets null.
        Assert.Null(buffer.TakePrefix(source, 5));

        source.Push(TestAudioSource.Tone(Second, 0.5f, 0.5f), AudioClock.Now);
        Assert.True(buffer.IsActive);
        // Another source gets null even while the buffer is active.
        Assert.Null(buffer.TakePrefix(new TestAudioSource(), 5));

        changes = 0;
        // A failing source makes the buffer inactive but leaves it enabled and raises StateChanged
        // once. No prefix is given until audio arrives again.
        source.Fail("Устройство отключено.");
        Assert.Equal((false, true, 1), (buffer.IsActive, buffer.IsEnabled, changes));
        Assert.Null(buffer.TakePrefix(source, 5));

        source.Push(TestAudioSource.Tone(Second, 0.5f, 0.5f), AudioClock.Now);
        Assert.NotNull(buffer.TakePrefix(source, 5));
    }

    [Fact]
    public async Task RingIsRemadeWhenLengthOrSourceChangesOrSourceFailed()
    {
        var (first, second) = (new TestAudioSource(), new TestAudioSource());
        using var buffer = new ReplayBuffer();
        await buffer.ConfigureAsync(true, 2, first);
        first.Push(TestAudioSource.Tone(Second, 0.5f, 0.5f), AudioClock.Now);

        // The same length and source keep the ring, so the second already pushed is still there.
        await buffer.ConfigureAsync(true, 2, first);
        Assert.NotNull(buffer.TakePrefix(first, 2));

        await buffer.ConfigureAsync(true, 3, first);
        // A new length remakes the ring empty, and the old ring's subscription is dropped, leaving
        // one.
        Assert.Null(buffer.TakePrefix(first, 3));
        Assert.Equal(1, first.Subscribers);

        // Configured again after its source gave up, the same ring is not kept: a new one subscribes.
        first.Push(TestAudioSource.Tone(Second, 0.5f, 0.5f), AudioClock.Now);
        first.Fail("Устройство отключено.");
        await buffer.ConfigureAsync(true, 3, first);
        var fresh = TestAudioSource.Tone(Second / 2, 0.4f, 0.4f);
        first.Push(fresh, AudioClock.Now);
        // The new ring holds only the half second pushed after it subscribed, not the second from
        // before the failure.
        Assert.Equal(fresh, buffer.TakePrefix(first, 3)!.Frames);
        Assert.Equal(1, first.Subscribers);

        await buffer.ConfigureAsync(true, 3, second);
        // A new source moves the only subscription from first to second.
        Assert.Equal((0, 1), (first.Subscribers, second.Subscribers));
    }

    [Fact]
    public async Task DeviceErrorReachesCallerAndLeavesBufferOff()
    {
        using var buffer = new ReplayBuffer();

        // The AudioDeviceException thrown by Subscribe reaches the awaiting caller unchanged, and
        // the buffer stays disabled.
        var error = await Assert.ThrowsAsync<AudioDeviceException>(() => buffer.ConfigureAsync(true, 5, new BrokenSource()));

        Assert.Equal("Устройство занято.", error.Message);
        Assert.False(buffer.IsEnabled);
    }

    /// <summary>A device that cannot start, as CaptureSource reports it.</summary>
    private sealed class BrokenSource : IAudioSource
    {
        public CaptureKind Kind => CaptureKind.Output;
        public string DeviceName => "Broken";
        public int DeviceChannels => 2;
        public IDisposable Subscribe(IFrameConsumer consumer, Action? attached = null) =>
            throw new AudioDeviceException("Устройство занято.");
    }
}
