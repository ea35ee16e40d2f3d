using NAudio.Wave;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Audio;

/// <summary>Источник аудиоданных: устройство захвата и подписка на его кадры.</summary>
public interface IAudioSource
{
    CaptureKind Kind { get; }

    /// <summary>Имя устройства для отчёта.</summary>
    string DeviceName { get; }

    /// <summary>Число каналов устройства.</summary>
    int DeviceChannels { get; }

    /// <summary>Подписывает получателя на кадры источника; освобождение результата отписывает.
    /// attached вызывается после подключения.</summary>
    IDisposable Subscribe(IFrameConsumer consumer, Action? attached = null);
}

/// <summary>
/// Получатель кадров с отметками времени, отметок тишины и сообщений об отказе источника.
/// </summary>
public interface IFrameConsumer
{
    /// <summary>Кадры нормализованного стерео, timestamp — отметка первого кадра.</summary>
    void OnFrames(ReadOnlySpan<float> frames, long timestamp);

    /// <summary>Интервал тишины заданной длины в кадрах.</summary>
    void OnSilence(long frames, long timestamp);

    void OnSourceFailed(string message);
}

/// <summary>Чтение нормализованных кадров.</summary>
public interface IFrameSource
{
    /// <summary>
    /// 1 or 2 in this program's sources. PcmProvider builds its WAV format from it.
    /// </summary>
    int Channels { get; }
    /// <summary>
    /// Fills buffer with interleaved samples and returns how many. 0 means the stream has ended.
    /// This program's sources throw when the buffer is shorter than one frame.
    /// </summary>
    int Read(Span<float> buffer);
}
