using NAudio.Wave;

namespace PerfectAudioshots.Audio;

/// <summary>Приёмник потока, записывающий его в файл.</summary>
public interface IAudioSink
{
    string FilePath { get; }
    /// <summary>
    /// Reads source until it returns 0 and writes everything to FilePath.
    /// </summary>
    void Run(IWaveProvider source);
}
