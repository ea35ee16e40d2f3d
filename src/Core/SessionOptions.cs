using PerfectAudioshots.Audio;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Core;

/// <summary>Всё, что нужно одной записи; заполняется из настроек в момент её начала.</summary>
public sealed class SessionOptions
{
    public RecordingMode Mode { get; init; }

    public required string Folder { get; init; }

    /// <summary>Папка на случай, если основную создать не удалось.</summary>
    public required string FallbackFolder { get; init; }

    /// <summary>Начало имени файла.</summary>
    public string Prefix { get; init; } = "";

    /// <summary>Время начала для имени файла.</summary>
    public DateTime StartTime { get; init; }

    /// <summary>Начало записи в тиках AudioClock: раньше него кадры срезаются.</summary>
    public long StartAt { get; init; }

    /// <summary>В режиме Both — отдельные файлы _sys и _mic вместо сведения.</summary>
    public bool SeparateTracks { get; init; }

    public AudioFileFormat Format { get; init; }

    /// <summary>Битрейт сжатого формата, кбит/с.</summary>
    public int Bitrate { get; init; }

    public IAudioSource? OutputSource { get; init; }

    public IAudioSource? InputSource { get; init; }

    /// <summary>Буфер, из которого берётся начало записи; null — без него.</summary>
    public ReplayBuffer? Replay { get; init; }

    /// <summary>Сколько секунд буфера поставить перед записью.</summary>
    public int PrefixSeconds { get; init; }

    /// <summary>Усиление микрофона, в разах.</summary>
    public float InputGain { get; init; } = 1f;

    /// <summary>Приёмник WAV-файла дорожки по его пути.</summary>
    public required Func<string, IAudioSink> CreateSink { get; init; }

    /// <summary>Перекодирует готовый WAV в выбранный формат.</summary>
    public required ITranscoder Transcoder { get; init; }

    /// <summary>Предел длины записи в минутах, 0 — без предела; передаётся в результат.</summary>
    public int LimitMinutes { get; init; }
}
