using System;
using System.Threading;
using NAudio.Wave;

namespace PerfectAudioshots.Audio;

/// <summary>Поток с отменой: после сигнала поток завершается и источник больше не читается.</summary>
public sealed class CancellableWaveProvider(IWaveProvider source, CancellationToken token) : IWaveProvider
{
    public WaveFormat WaveFormat => source.WaveFormat;

    /// <summary>
    /// After cancellation every read returns 0, which the consumer takes as end of stream, and the
    /// source is never read again.
    /// </summary>
    public int Read(Span<byte> buffer) => token.IsCancellationRequested ? 0 : source.Read(buffer);
}
