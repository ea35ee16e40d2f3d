using System.Buffers.Binary;
using NAudio.Dsp;
using NAudio.Wave;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Audio;

/// <summary>
/// Приводит пакеты устройства к нормализованному стерео 48 кГц: разбирает отсчёты,
/// раскладывает моно на обе стороны, берёт переднюю пару из многоканального звука
/// и пересчитывает частоту с сохранением состояния между пакетами.
/// </summary>
public sealed class FrameConverter
{
    /// <summary>Запас выходных кадров сверх расчётного числа на пакет.</summary>
    private const int OutputSlack = 64;

    private readonly PcmSampleType _type;
    private readonly int _blockAlign;
    /// <summary>Смещение правого отсчёта в кадре; у моно 0, и обе стороны берут один отсчёт.</summary>
    private readonly int _rightOffset;
    private readonly int _rate;
    private readonly WdlResampler? _resampler;
    private float[] _output = [];

    public FrameConverter(WaveFormat deviceFormat)
    {
        _type = SampleType(deviceFormat)
            ?? throw new NotSupportedException($"Формат звука устройства не поддерживается: {deviceFormat}.");
        _blockAlign = deviceFormat.BlockAlign;
        _rightOffset = deviceFormat.Channels > 1 ? deviceFormat.BitsPerSample / 8 : 0;
        _rate = deviceFormat.SampleRate;
        if (_rate == AudioFormat.SampleRate) return;
        _resampler = new WdlResampler();
        // Sinc keeps the top of the band: a 19 kHz tone from 44.1 kHz comes out at full level.
        _resampler.SetMode(true, 0, true, 64, 32);
        // Ввод задаёт объём: сколько кадров пришло, столько и отдаётся пересчёту.
        _resampler.SetFeedMode(true);
        _resampler.SetRates(_rate, AudioFormat.SampleRate);
    }

    /// <summary>
    /// Interleaved 48 kHz stereo, valid until the next call; empty while the resampler still
    /// holds everything it was given.
    /// </summary>
    public Span<float> Convert(ReadOnlySpan<byte> buffer)
    {
        var frames = buffer.Length / _blockAlign;
        if (_resampler is null)
        {
            var direct = Output(frames);
            Decode(buffer, frames, direct);
            return direct;
        }
        // In feed mode Prepare asks for exactly the frames offered and hands out the span of its
        // own input buffer to fill.
        var wanted = _resampler.ResamplePrepare(frames, AudioFormat.Channels, out var input);
        Decode(buffer, wanted, input);
        // 441 frames at 44.1 kHz give 480 at 48 kHz; the slack keeps input from piling up.
        var capacity = (int)((long)frames * AudioFormat.SampleRate / _rate) + OutputSlack;
        var output = Output(capacity);
        var made = _resampler.ResampleOut(output, wanted, capacity, AudioFormat.Channels);
        return output[..(made * AudioFormat.Channels)];
    }

    private void Decode(ReadOnlySpan<byte> buffer, int frames, Span<float> target)
    {
        for (var frame = 0; frame < frames; frame++)
        {
            var offset = frame * _blockAlign;
            target[frame * 2] = Sample(buffer, offset);
            target[frame * 2 + 1] = Sample(buffer, offset + _rightOffset);
        }
    }

    private float Sample(ReadOnlySpan<byte> buffer, int offset) => _type switch
    {
        PcmSampleType.Float32 => BinaryPrimitives.ReadSingleLittleEndian(buffer[offset..]),
        PcmSampleType.Int16 => BinaryPrimitives.ReadInt16LittleEndian(buffer[offset..]) / 32768f,
        // Three bytes go to the top of an int, so the sign comes with the highest byte.
        PcmSampleType.Int24 => (buffer[offset] << 8 | buffer[offset + 1] << 16 | buffer[offset + 2] << 24) / 2147483648f,
        _ => BinaryPrimitives.ReadInt32LittleEndian(buffer[offset..]) / 2147483648f,
    };

    /// <summary>The scratch array only grows, so steady packets do not allocate.</summary>
    private Span<float> Output(int frames)
    {
        var length = frames * AudioFormat.Channels;
        if (_output.Length < length) _output = new float[length];
        return _output.AsSpan(0, length);
    }

    /// <summary>
    /// WAVE_FORMAT_EXTENSIBLE is judged by its subtype; the container size decides the depth, so 24
    /// valid bits in a 32-bit container read as 32-bit PCM.
    /// </summary>
    private static PcmSampleType? SampleType(WaveFormat format)
    {
        var encoding = format is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat().Encoding : format.Encoding;
        return (encoding, format.BitsPerSample) switch
        {
            (WaveFormatEncoding.IeeeFloat, 32) => PcmSampleType.Float32,
            (WaveFormatEncoding.Pcm, 16) => PcmSampleType.Int16,
            (WaveFormatEncoding.Pcm, 24) => PcmSampleType.Int24,
            (WaveFormatEncoding.Pcm, 32) => PcmSampleType.Int32,
            _ => null,
        };
    }
}
