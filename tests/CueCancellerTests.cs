/*
 * Tests CueCanceller, which takes a registered cue out of loopback capture of the device the cue
 * plays on. Capture feeds interleaved stereo in 10 ms packets, and a packet the canceller does not
 * hold is copied to the output at once. Held audio reaches the output only through the chunks that
 * TryRelease returns. Each test then compares that output with the audio as it would be without
 * the cue.
 */
using PerfectAudioshots.Audio;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Tests;

public class CueCancellerTests
{
    private const string Device = "speakers";
    private const int Packet = 480;
    /// <summary>
    /// A fixed origin 1000 seconds in at 48 kHz, which leaves room for negative frame offsets such
    /// as At(-9600).
    /// </summary>
    private static readonly long Origin = AudioClock.FromFrames(48_000_000);

    /// <summary>
    /// Writes each sample to both channels of its frame. Index i belongs to frame i / 2, so a
    /// 2400-frame buffer is 4800 floats.
    /// </summary>
    private static float[] Stereo(int frames, Func<int, float> sample) =>
        [.. Enumerable.Range(0, frames * 2).Select(i => sample(i / 2))];

    private static float Sine(int frame, double hz, float amplitude) =>
        amplitude * (float)Math.Sin(2 * Math.PI * hz * frame / 48000);

    private static long At(int frame) => Origin + AudioClock.FromFrames(frame);

    /// <summary>Feeds 10 ms packets as CaptureSource does; `beforePacket` runs before each.</summary>
    private static List<float> Capture(CueCanceller canceller, float[] loopback, Action<int> beforePacket)
    {
        List<float> output = [];
        for (var frame = 0; frame < loopback.Length / 2; frame += Packet)
        {
            beforePacket(frame);
            var packet = loopback.AsSpan(frame * 2, Packet * 2);
            // A held packet is not copied here. Its frames come out later, possibly together with
            // earlier held ones, when TryRelease returns chunks, and only the first Count floats
            // of each chunk's array are used.
            if (!canceller.HoldFrames(Device, packet, At(frame))) output.AddRange(packet);
            else if (canceller.TryRelease(Device) is { } released)
                foreach (var chunk in released) output.AddRange(chunk.Data.AsSpan(0, chunk.Count));
        }
        return output;
    }

    [Fact]
    public void CuePlayedLateIsTakenOutAndToneStays()
    {
        var registry = new CueRegistry();
        var canceller = new CueCanceller(registry);
        var tone = Stereo(9600, frame => Sine(frame, 440, 0.3f));
        var cue = Stereo(2400, frame => Sine(frame, 1000, 0.5f) + Sine(frame, 1500, 0.2f));
        // Registered at frame 2400, heard 150 frames (about 3 ms) later, at gains 0.5 and 0.25.
        var loopback = tone.ToArray();
        // The cue starts 300 floats (150 frames) after frame 2400. Even (left) samples are scaled
        // by 0.5 and odd (right) samples by 0.25, matching the gains given to Begin.
        for (var i = 0; i < cue.Length; i++) loopback[2400 * 2 + 300 + i] += cue[i] * (i % 2 == 0 ? 0.5f : 0.25f);
        CueInterval? interval = null;

        var output = Capture(canceller, loopback, frame =>
        {
            // The cue is registered in the packet before the one at frame 2400. It is finished at
            // 4800 with an end of At(5200), which covers its late copy ending at 2400 + 150 + 2400
            // = 4950.
            if (frame == 1920) interval = registry.Begin(Device, At(2400), cue, 0.5f, 0.25f);
            if (frame == 4800) registry.Finish(interval!, At(5200));
        });

        Assert.False(canceller.IsHolding);
        Assert.Equal(tone.Length, output.Count);
        // Equal length shows every held frame was released, and the 1e-4 tolerance shows the cue
        // was taken out without changing the tone.
        Assert.All(output.Zip(tone), pair => Assert.InRange(pair.First - pair.Second, -1e-4f, 1e-4f));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("headphones")]
    [InlineData(Device)]
    public void FramesWithoutOpenCueOnDevicePassThrough(string? cueDevice)
    {
        var registry = new CueRegistry();
        var canceller = new CueCanceller(registry);
        var loopback = Stereo(4800, frame => Sine(frame, 440, 0.3f));
        // A cue on the capture device has already ended before these frames.
        if (cueDevice is not null)
        {
            // The cue spans frames -9600 to -7200. On the capture device it is finished at -4800,
            // before frame 0; on "headphones" it stays open but belongs to another device; with
            // null nothing is registered.
            var cue = registry.Begin(cueDevice, At(-9600), Stereo(2400, frame => 0.5f), 1, 1);
            if (cueDevice == Device) registry.Finish(cue, At(-4800));
        }

        var output = Capture(canceller, loopback, _ => { });

        Assert.False(canceller.IsHolding);
        Assert.Equal(loopback, output);
    }
}
