namespace PerfectAudioshots.Audio;

/// <summary>Нормализованный формат аудио внутри программы.</summary>
public static class AudioFormat
{
    /// <summary>Частота нормализованного потока.</summary>
    public const int SampleRate = 48_000;

    /// <summary>Каналов в нормализованном потоке.</summary>
    public const int Channels = 2;
}
