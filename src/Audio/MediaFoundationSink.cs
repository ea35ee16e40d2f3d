using NAudio.Wave;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Audio;

/// <summary>
/// Запись потока в MP3, M4A или FLAC кодировщиком Windows; контейнер выбирается по расширению пути.
/// </summary>
public sealed class MediaFoundationSink(string path, AudioFileFormat format, int bitrateKbps) : IAudioSink
{
    public string FilePath { get; } = path;

    /// <summary>
    /// Blocks until the source returns 0. The source is the 16-bit PCM WAV spool, which the MP3,
    /// AAC and FLAC encoders take as it is.
    /// </summary>
    public void Run(IWaveProvider source)
    {
        var mediaType = AudioSinks.SelectMediaType(format, source.WaveFormat, bitrateKbps)
            ?? throw new InvalidOperationException($"Кодировщик {AudioSinks.Title(format)} не поддерживает формат записи.");
        // The encoder owns the media type and releases it when disposed.
        using var encoder = new MediaFoundationEncoder(mediaType);
        encoder.Encode(FilePath, source);
    }
}
