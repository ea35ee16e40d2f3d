using PerfectAudioshots.Types;

namespace PerfectAudioshots.Audio;

/// <summary>
/// Converts the file at source into target. token allows stopping a long conversion.
/// </summary>
public interface ITranscoder
{
    /// <summary>Перекодирует файл source в target в заданном формате и битрейте.</summary>
    void Transcode(string source, string target, AudioFileFormat format,
        int bitrateKbps, CancellationToken token);
}
