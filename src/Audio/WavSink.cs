using NAudio.Wave;

namespace PerfectAudioshots.Audio;

/// <summary>
/// Запись потока в WAV. Здесь только формат.
/// </summary>
public sealed class WavSink : IAudioSink
{
    private const int FlushSeconds = 2;

    public WavSink(string filePath) => FilePath = filePath;

    public string FilePath { get; }

    /// <summary>
    /// Blocks until the source returns 0. Disposing the writer then finalises the header.
    /// </summary>
    public void Run(IWaveProvider source)
    {
        // RF64 включается, чтобы запись больше 4 ГиБ не ломала заголовок.
        var options = new WaveFileWriterOptions { EnableRf64 = true };

        // Периодический сброс на диск: при аварийном завершении в файле остаётся всё
        // до последнего сброса. Чтение идёт кусками по пятой доле секунды.
        var chunk = new byte[source.WaveFormat.AverageBytesPerSecond / 5];
        // For 16-bit stereo at 48 kHz that is 192,000 bytes a second: reads of 38,400 bytes and a
        // flush every 384,000.
        var flushBytes = (long)source.WaveFormat.AverageBytesPerSecond * FlushSeconds;
        var pending = 0L;

        using var writer = new WaveFileWriter(FilePath, source.WaveFormat, options);
        int read;
        while ((read = source.Read(chunk)) > 0)
        {
            writer.Write(chunk, 0, read);
            pending += read;
            if (pending >= flushBytes)
            {
                writer.Flush();
                pending = 0;
            }
        }
    }
}
