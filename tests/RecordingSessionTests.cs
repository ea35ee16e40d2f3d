/*
 * Runs RecordingSession end to end with TestAudioSource feeds and WavSink files in a temporary
 * folder. Record builds the options as the Recorder does, starts the session, fixes its end point
 * and pushes audio from the start time. It then awaits StopAsync and Completion for the result.
 * ReadWav and AssertWav read the file back as floats and compare within 1e-3. The tests cover each
 * mode, input gain, mixing, separate tracks, a failing transcoder, a full write queue and
 * LevelMonitor.
 */
using NAudio.Wave;
using PerfectAudioshots.Audio;
using PerfectAudioshots.Core;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Tests;

public sealed class RecordingSessionTests : IDisposable
{
    private const int Second = AudioFormat.SampleRate;
    /// <summary>
    /// A GUID suffix gives each test its own folder. Dispose checks that it exists because the test
    /// itself never creates it.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "recording-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task OutputWritesOneWavOfThePushedFrames()
    {
        var output = new TestAudioSource();
        var frames = TestAudioSource.Tone(Second, 0.5f, 0.2f);

        // One second of frames pushed at start, with the stop one second later, yields one stereo
        // file of exactly those samples and a 1 s Duration.
        var result = await Record(RecordingMode.Output, Second, start => output.Push(frames, start), output: output);

        var file = Assert.Single(result.Files);
        AssertWav(file, 2, frames);
        Assert.Equal(TimeSpan.FromSeconds(1), result.Duration);
        Assert.Null(result.Warning);
    }

    [Fact]
    public async Task InputFromMonoDeviceGivesMonoFileWithGain()
    {
        var input = new TestAudioSource(CaptureKind.Input, deviceChannels: 1);
        var frames = TestAudioSource.Tone(Second, 0.3f, 0.3f);

        var result = await Record(RecordingMode.Input, Second, start => input.Push(frames, start), input: input, gain: 2f);

        // A one-channel device gives a mono file. The expected samples are the left channel (even
        // indices) of the pushed stereo tone, multiplied by the input gain of 2.
        AssertWav(Assert.Single(result.Files), 1, [.. frames.Where((_, i) => i % 2 == 0).Select(sample => sample * 2f)]);
    }

    [Fact]
    public async Task BothMixesIntoOneFile()
    {
        var (output, input) = (new TestAudioSource(), new TestAudioSource(CaptureKind.Input));
        var (sys, mic) = (TestAudioSource.Tone(Second, 0.4f, 0.2f), TestAudioSource.Tone(Second, 0.2f, 0.2f, 1000));

        var result = await Record(RecordingMode.Both, Second, start =>
        {
            output.Push(sys, start);
            input.Push(mic, start);
        }, output, input, gain: 0.5f);

        // Gain applies to the input only: each mixed sample is the output sample plus half the
        // input sample, so 0.4 with 0.2 mixes to 0.5.
        AssertWav(Assert.Single(result.Files), 2, [.. sys.Zip(mic, (a, b) => a + b * 0.5f)]);
    }

    [Fact]
    public void MixerGivesShortOutputAloneBeforeLaterInput()
    {
        // 100 output frames queued while the input starts 20 ms (960 frames) later.
        var mixer = new TwoSourceMixer(1f);
        var (sys, start, mixed) = (TestAudioSource.Tone(100, 0.4f, 0.2f), AudioClock.Now, new float[4096]);
        mixer.Push(CaptureKind.Output, sys, start);
        mixer.Push(CaptureKind.Input, TestAudioSource.Tone(480, 0.2f, 0.2f), start + AudioClock.FromFrames(960));

        // Mix counts floats, so 100 stereo frames return 200. Without the final flag it still
        // hands out the output that ends before the input's first frame, with nothing mixed in.
        Assert.Equal(sys.Length, mixer.Mix(mixed, start, final: false));
        Assert.Equal(sys, mixed[..sys.Length]);
    }

    [Fact]
    public async Task BothWithSeparateTracksWritesSysAndMicFiles()
    {
        var (output, input) = (new TestAudioSource(), new TestAudioSource(CaptureKind.Input));
        var (sys, mic) = (TestAudioSource.Tone(Second, 0.4f, 0.2f), TestAudioSource.Tone(Second, 0.2f, 0.3f, 1000));

        var result = await Record(RecordingMode.Both, Second, start =>
        {
            output.Push(sys, start);
            input.Push(mic, start);
        }, output, input, gain: 2f, separate: true);

        Assert.Equal(2, result.Files.Count);
        // With separate tracks both files stay stereo. The gain of 2 is applied to the _mic file
        // only, and the _sys file holds the output unchanged.
        AssertWav(Assert.Single(result.Files, file => file.EndsWith("_sys.wav")), 2, sys);
        AssertWav(Assert.Single(result.Files, file => file.EndsWith("_mic.wav")), 2, [.. mic.Select(sample => sample * 2f)]);
    }

    [Fact]
    public async Task FailingTranscoderKeepsWavWithWarning()
    {
        var output = new TestAudioSource();
        var frames = TestAudioSource.Tone(Second, 0.5f, 0.5f);

        // Mp3 makes the session transcode the WAV. FailingTranscoder throws, so the WAV is kept,
        // the warning is set and the partial .mp3 is removed.
        var result = await Record(RecordingMode.Output, Second, start => output.Push(frames, start), output: output,
            format: AudioFileFormat.Mp3);

        AssertWav(Assert.Single(result.Files), 2, frames);
        Assert.Equal("Кодировщик Windows отказал, запись сохранена в WAV.", result.Warning);
        Assert.Empty(Directory.GetFiles(_folder, "*.mp3"));
    }

    [Fact]
    public async Task QueueOverflowBecomesSilenceOfFullLengthWithWarning()
    {
        // The writer is held until all is pushed, so 122 s meet a 120 s queue and the last 2 s are dropped.
        const int seconds = 122;
        var output = new TestAudioSource();
        // Second * 2 floats hold one second of stereo frames at a constant 0.25, easy to tell
        // apart from the silence that replaces dropped audio.
        var block = Enumerable.Repeat(0.25f, Second * 2).ToArray();
        using var gate = new ManualResetEventSlim();

        var result = await Record(RecordingMode.Output, seconds * Second, start =>
        {
            // Each push is stamped one second after the last, so the 122 pushes tile the recording
            // from start to its stop point.
            for (var s = 0; s < seconds; s++)
                output.Push(block, start + s * AudioClock.TicksPerSecond);
            gate.Set();
        }, output: output, sink: path =>
        {
            // Creating the sink waits on the gate, so no frame is written until all 122 seconds
            // are queued.
            gate.Wait();
            return new WavSink(path);
        });

        var (channels, samples) = ReadWav(Assert.Single(result.Files));
        // Dropped audio is replaced by silence rather than removed, so the file still holds 122
        // seconds of frames.
        Assert.Equal(seconds * Second * channels, samples.Length);
        // (122 - 2) × Second × 2 floats survived: the last of them still holds the block value,
        // and every sample after it is zero.
        Assert.Equal(0.25f, samples[(seconds - 2) * Second * 2 - 1], 1e-3f);
        Assert.All(samples[((seconds - 2) * Second * 2)..], sample => Assert.Equal(0f, sample));
        Assert.Equal("Диск не успевал за записью, 2 с звука заменено тишиной.", result.Warning);
    }

    [Fact]
    public void LevelMonitorGivesPeakThenZeroAndUnsubscribes()
    {
        var source = new TestAudioSource();
        var monitor = LevelMonitor.TryStart(source)!;

        source.Push([0.1f, -0.7f, 0.3f, 0.2f], AudioClock.Now);
        source.Push([0.4f, 0.5f], AudioClock.Now);

        // TakePeak gives the largest absolute sample since the last take, |-0.7| = 0.7 across both
        // pushes, and then 0 once taken.
        Assert.Equal(0.7f, monitor.TakePeak());
        Assert.Equal(0f, monitor.TakePeak());
        monitor.Dispose();
        // Disposing the monitor ends its subscription, leaving the source with no subscribers.
        Assert.Equal(0, source.Subscribers);
    }

    /// <summary>Records from start to start + frames, as the Recorder sets a session up, with push feeding the sources.</summary>
    private async Task<RecordingResult> Record(RecordingMode mode, int frames, Action<long> push,
        IAudioSource? output = null, IAudioSource? input = null, float gain = 1f, bool separate = false,
        AudioFileFormat format = AudioFileFormat.Wav, Func<string, IAudioSink>? sink = null)
    {
        // The session options, the push callback and StopAt share this start time, so the pushed
        // frames and the end point line up.
        var start = AudioClock.Now;
        var session = new RecordingSession(new SessionOptions
        {
            Mode = mode,
            Folder = _folder,
            FallbackFolder = _folder,
            Prefix = "test",
            StartTime = DateTime.Now,
            StartAt = start,
            SeparateTracks = separate,
            Format = format,
            Bitrate = 192,
            OutputSource = output,
            InputSource = input,
            InputGain = gain,
            CreateSink = sink ?? (path => new WavSink(path)),
            Transcoder = new FailingTranscoder(),
        });
        session.Start();
        // The end is fixed before any audio arrives. Push runs only after Start, so the session is
        // running when frames come in.
        session.StopAt(start + AudioClock.FromFrames(frames));
        push(start);
        await session.StopAsync();
        // StopAsync ends capture, and the RecordingResult with files, duration and warning comes
        // from Completion.
        return await session.Completion;
    }

    private static void AssertWav(string path, int channels, float[] expected)
    {
        var (actualChannels, samples) = ReadWav(path);
        Assert.Equal(channels, actualChannels);
        Assert.Equal(expected.Length, samples.Length);
        Assert.True(expected.Zip(samples, (e, a) => Math.Abs(e - a)).Max() < 1e-3f);
    }

    internal static (int Channels, float[] Samples) ReadWav(string path)
    {
        using var reader = new WaveFileReader(path);
        // NAudio's SampleCount counts frames, so multiplying by the channel count sizes the array
        // for every interleaved float.
        var samples = new float[reader.SampleCount * reader.WaveFormat.Channels];
        var provider = reader.ToSampleProvider();
        // Read may return fewer floats than asked, so it is called again until the array is full.
        for (var read = 0; read < samples.Length;)
            read += provider.Read(samples.AsSpan(read));
        return (reader.WaveFormat.Channels, samples);
    }

    /// <summary>Leaves a partial target behind and fails, as a broken Windows encoder would.</summary>
    private sealed class FailingTranscoder : ITranscoder
    {
        public void Transcode(string source, string target, AudioFileFormat format, int bitrateKbps, CancellationToken token)
        {
            // The partial target lets the test check that the session removes what a failed
            // transcode left behind.
            File.WriteAllText(target, "partial");
            throw new IOException("Encoder failed.");
        }
    }
}
