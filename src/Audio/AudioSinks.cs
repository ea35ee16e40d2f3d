/*
 * Creates the sink that writes the result: WAV goes to WavSink, and every other format goes to a
 * Media Foundation sink. It also reports whether each format's encoder works on this machine.
 * IsAvailable runs Probe once per format and caches the answer, whether true or false. Probe tries
 * to select an output media type for a 16-bit input at the application's rate and channel count.
 * For FLAC, selection walks the encoder's output types itself, keeps the first type that matches
 * and disposes the rest.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using NAudio.MediaFoundation;
using NAudio.Wave;
using PerfectAudioshots.Infrastructure;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Audio;

/// <summary>Запись результата: WAV сразу и Media Foundation с выбором доступного FLAC-кодировщика.</summary>
public static class AudioSinks
{
    private const int FlacBits = 16;
    /// <summary>
    /// Probe results per format, failures included, so a format found unavailable stays unavailable
    /// for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<AudioFileFormat, bool> _available =
        new();

    /// <summary>
    /// Any value other than Wav, including an unknown one, goes to Media Foundation.
    /// </summary>
    public static IAudioSink Create(AudioFileFormat format, string path, int bitrateKbps) =>
        format == AudioFileFormat.Wav ? new WavSink(path) : new MediaFoundationSink(path, format, bitrateKbps);

    public static string Extension(AudioFileFormat format) => format switch
    {
        AudioFileFormat.Mp3 => ".mp3",
        AudioFileFormat.M4a => ".m4a",
        AudioFileFormat.Flac => ".flac",
        _ => ".wav",
    };

    public static string Title(AudioFileFormat format) => format switch
    {
        AudioFileFormat.Mp3 => "MP3",
        AudioFileFormat.M4a => "M4A",
        AudioFileFormat.Flac => "FLAC",
        _ => "WAV",
    };

    /// <summary>Доступен ли кодировщик формата на этой машине; проверка делается один раз.</summary>
    public static bool IsAvailable(AudioFileFormat format) =>
        format == AudioFileFormat.Wav || _available.GetOrAdd(format, Probe);

    public static MediaType? SelectMediaType(AudioFileFormat format, WaveFormat input, int bitrateKbps)
    {
        // The bitrate is given in kbps and passed on in bits per second, so 192 becomes 192000.
        if (format != AudioFileFormat.Flac)
            return MediaFoundationEncoder.SelectMediaType(Subtype(format), input, bitrateKbps * 1000);

        // FLAC ignores the bitrate and needs a type with the same rate, the same channel count and
        // 16 bits per sample; the result is null if no type matches.
        var types = MediaFoundationEncoder.GetOutputMediaTypes(AudioSubtypes.MFAudioFormat_FLAC);
        var selected = types.FirstOrDefault(type => Matches(type, input));
        foreach (var type in types)
        {
            // Only the returned type stays alive, and the caller owns it.
            if (!ReferenceEquals(type, selected)) type.Dispose();
        }
        return selected;
    }

    /// <summary>
    /// A default of -1 makes a type that lacks the bits attribute fail to match.
    /// </summary>
    private static bool Matches(MediaType type, WaveFormat input) =>
        type.SampleRate == input.SampleRate &&
        type.ChannelCount == input.Channels &&
        type.TryGetUInt32(MediaFoundationAttributes.MF_MT_AUDIO_BITS_PER_SAMPLE, -1) == FlacBits;

    private static Guid Subtype(AudioFileFormat format) => format switch
    {
        AudioFileFormat.Mp3 => AudioSubtypes.MFAudioFormat_MP3,
        AudioFileFormat.M4a => AudioSubtypes.MFAudioFormat_AAC,
        AudioFileFormat.Flac => AudioSubtypes.MFAudioFormat_FLAC,
        _ => AudioSubtypes.MFAudioFormat_PCM,
    };

    private static bool Probe(AudioFileFormat format)
    {
        try
        {
            var input = new WaveFormat(AudioFormat.SampleRate, FlacBits, AudioFormat.Channels);
            // The probe uses a fixed 192 kbps, and the selected type is disposed at once.
            using var type = SelectMediaType(format, input, 192);
            return type is not null;
        }
        catch (Exception error)
        {
            // Any exception means the encoder is unavailable, and that result is cached.
            Log.Warn($"Кодировщик {Title(format)} недоступен: {error.Message}");
            return false;
        }
    }
}
