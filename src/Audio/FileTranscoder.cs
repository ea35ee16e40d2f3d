using NAudio.Wave;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Audio;

/// <summary>Перекодирование готового WAV в выбранный формат через приёмник этого формата.</summary>
public sealed class FileTranscoder : ITranscoder
{
    /// <summary>
    /// A fired token ends the stream early, so the target is incomplete: that is reported as
    /// OperationCanceledException, and the caller deletes the target and keeps the WAV.
    /// </summary>
    public void Transcode(string source, string target, AudioFileFormat format, int bitrateKbps, CancellationToken token)
    {
        using (var reader = new WaveFileReader(source))
            AudioSinks.Create(format, target, bitrateKbps).Run(new CancellableWaveProvider(reader, token));
        token.ThrowIfCancellationRequested();
    }
}
