using NAudio.Wave;
using PerfectAudioshots.Audio;

namespace PerfectAudioshots.Tests;

public class FrameConverterTests
{
    [Fact]
    public void Mono_16bit_at_44100_becomes_48k_stereo_of_same_length_and_level()
    {
        var converter = new FrameConverter(new WaveFormat(44100, 16, 1));
        var output = new List<float>();
        var sample = 0;
        // One second in 10 ms packets of 441 frames, a 1 kHz tone at half scale.
        for (var packet = 0; packet < 100; packet++)
        {
            var bytes = new byte[441 * 2];
            for (var i = 0; i < 441; i++, sample++)
                BitConverter.TryWriteBytes(bytes.AsSpan(i * 2), (short)(16384 * Math.Sin(2 * Math.PI * 1000 * sample / 44100)));
            output.AddRange(converter.Convert(bytes).ToArray());
        }

        // The resampler holds back a few dozen frames; the rest of the second comes out.
        Assert.InRange(output.Count / 2, 48000 - 64, 48000);
        for (var i = 0; i < output.Count; i += 2) Assert.Equal(output[i], output[i + 1]);
        Assert.InRange(output.Skip(4800).Max(Math.Abs), 0.49f, 0.51f);
    }

    /// <summary>Front pair out of the first channels, whatever the depth, container or layout.</summary>
    [Theory]
    [InlineData(24, 2, false, false)]
    [InlineData(32, 4, true, false)] // 24 valid bits in a 32-bit container, as WASAPI gives it
    [InlineData(32, 6, true, true)]
    public void Decodes_device_formats_to_front_stereo_pair(int bits, int channels, bool extensible, bool ieee)
    {
        var format = extensible ? new WaveFormatExtensible(48000, bits, channels, ieee, ieee ? 32 : 24, 0)
            : ieee ? WaveFormat.CreateIeeeFloatWaveFormat(48000, channels) : new WaveFormat(48000, bits, channels);
        float[] values = [0.25f, -0.5f, 0.75f, -1f, 0.125f, 0.5f];
        var bytes = values.Take(channels).SelectMany(value => ieee ? BitConverter.GetBytes(value)
            : BitConverter.GetBytes((int)(value * 2147483648.0)).Skip(4 - bits / 8)).ToArray();

        Assert.Equal([0.25f, -0.5f], new FrameConverter(format).Convert(bytes).ToArray());
    }

    [Fact]
    public void Unsupported_format_throws() =>
        Assert.Throws<NotSupportedException>(() => new FrameConverter(new WaveFormat(48000, 8, 2)));
}
