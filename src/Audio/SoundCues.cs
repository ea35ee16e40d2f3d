using NAudio.CoreAudioApi;
using NAudio.Wave;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Audio;

/// <summary>
/// Короткие сигналы подтверждения, синтезируемые один раз при создании. Интервал каждого
/// воспроизведения регистрируется, чтобы захват мог его учесть.
/// </summary>
public sealed class SoundCues : ICuePlayer
{
    /// <summary>Потолок ожидания окончания сигнала: на случай, если устройство
    /// не пришлёт событие остановки.</summary>
    private const int WaitLimitMs = 1500;

    /// <summary>Пауза между тонами.</summary>
    private const int GapMs = 12;

    /// <summary>Тишина после последнего тона.</summary>
    private const int TailMs = 30;
    /// <summary>
    /// Length of the linear fade at each tone edge: 240 frames at 48 kHz.
    /// </summary>
    private const int FadeMs = 5;

    /// <summary>Амплитуда сигнала относительно полного размаха.</summary>
    private const double Amplitude = 0.5;

    /// <summary>Запас от окончания воспроизведения до отметки конца сигнала.</summary>
    private const long EndMarginTicks = 50_000; // 5 мс

    private readonly AudioDevices _devices;
    private readonly CueRegistry _registry;
    private readonly Dictionary<SoundCue, float[]> _cues;

    /// <summary>
    /// All cues are synthesised once here. PlayAsync only scales a copy.
    /// </summary>
    public SoundCues(AudioDevices devices, CueRegistry registry)
    {
        _devices = devices;
        _registry = registry;
        _cues = new Dictionary<SoundCue, float[]>
        {
            [SoundCue.Start] = Build([660, 990], [70, 90]),
            [SoundCue.Stop] = Build([990, 660], [70, 90]),
            [SoundCue.Saved] = Build([1320], [60]),
            [SoundCue.Error] = Build([300, 300], [110, 110], gapMs: 60),
        };
    }

    /// <summary>
    /// Returns the timestamp after which the cue is over. Volume 0 or below plays nothing and
    /// returns the current time at once.
    /// </summary>
    public Task<long> PlayAsync(SoundCue cue, int volume)
    {
        if (volume <= 0)
            return Task.FromResult(AudioClock.Now);

        // Вторая степень: громкость на ползунке воспринимается ровнее.
        var gain = MathF.Pow(Math.Clamp(volume, 0, 100) / 100f, 2f);
        // Volume 50 gives gain 0.25, volume 100 gives 1. Select builds a new array, so the stored
        // cue stays unscaled.
        var samples = _cues[cue].Select(value => value * gain).ToArray();

        // Воспроизведение в потоке пула задач.
        return Task.Run(() => PlayOnDeviceAsync(samples));
    }

    /// <summary>
    /// Failures are logged and swallowed. An end timestamp is still returned, so callers can go on.
    /// </summary>
    private async Task<long> PlayOnDeviceAsync(float[] samples)
    {
        MMDevice? device = null;
        CueInterval? interval = null;
        try
        {
            // Сигнал идёт на устройство вывода, которое захватывается петлёй.
            device = _devices.Open(CaptureKind.Output, id: null);
            // Continuations run asynchronously, so raising PlaybackStopped does not run the rest
            // of this method on the raising thread.
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var player = new WasapiPlayerBuilder()
                .WithDevice(device)
                .WithSharedMode()
                .WithLatency(40)
                .Build();
            try
            {
                player.PlaybackStopped += (_, _) => done.TrySetResult();
                player.Init(new FloatArrayProvider(samples, 1f));

                // Регистрация до Play, иначе начало сигнала может попасть в уже записанный срез.
                var gain = LoopbackGain(player);
                interval = _registry.Begin(device.ID, AudioClock.Now, samples, gain, gain);
                player.Play();
                // Waits for the stop event, but never longer than 1.5 s. The longest cue, Error,
                // lasts 110 + 60 + 110 + 30 = 310 ms.
                await Task.WhenAny(done.Task, Task.Delay(WaitLimitMs));
            }
            finally
            {
                await player.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            Infrastructure.Log.Warn($"Сигнал не воспроизведён: {ex.Message}");
        }
        finally
        {
            device?.Dispose();
        }

        // Taken after the player is disposed, plus 5 ms, so the registered interval reaches past
        // the last sample played.
        var end = AudioClock.Now + EndMarginTicks;
        // Finished only if Begin ran. A failure before registration leaves no interval open.
        if (interval is not null)
            _registry.Finish(interval, end);

        // Отметка конца возвращается всегда, даже если сигнал не прозвучал.
        return end;
    }

    /// <summary>Усиление, с которым сигнал попадает в петлю: 0 при выключенном звуке,
    /// иначе громкость плеера.</summary>
    private static float LoopbackGain(WasapiPlayer player) => player.IsMuted ? 0f : player.Volume;

    /// <summary>Собирает сигнал из тонов заданных частот и длительностей с паузами между ними
    /// и тишиной в конце.</summary>
    private static float[] Build(int[] frequencies, int[] durations, int gapMs = GapMs)
    {
        const int rate = AudioFormat.SampleRate;
        var gap = gapMs * rate / 1000;
        // Start cue: 3,360 + 4,320 tone frames, one 576-frame gap and a 1,440-frame tail, 9,696
        // frames in all.
        var soundFrames = durations.Sum(ms => ms * rate / 1000) + gap * (durations.Length - 1)
            + TailMs * rate / 1000;
        var frames = new float[soundFrames * AudioFormat.Channels];

        var offset = 0;
        for (var f = 0; f < frequencies.Length; f++)
        {
            var length = durations[f] * rate / 1000;
            WriteTone(frames, offset, length, frequencies[f]);
            // Gaps and tail stay zero because a new array starts zeroed.
            offset += length + gap;
        }

        return frames;
    }

    private static void WriteTone(float[] samples, int start, int length, double frequency)
    {
        const int rate = AudioFormat.SampleRate;
        var ramp = FadeMs * rate / 1000;
        for (var i = 0; i < length; i++)
        {
            var time = (double)i / rate;
            // Основной тон со второй гармоникой, края сглажены линейным нарастанием и спадом.
            var tone = 0.8 * Math.Sin(2 * Math.PI * frequency * time)
                + 0.2 * Math.Sin(4 * Math.PI * frequency * time);
            // The ramp is 0 at both ends and reaches 1 after 240 frames. A tone of 480 frames or
            // fewer never reaches full level.
            var envelope = Math.Min(1, Math.Min(i, length - 1 - i) / (double)ramp);
            // Harmonic weights 0.8 and 0.2 keep the tone within ±1, and Amplitude halves that.
            var sample = (float)(tone * envelope * Amplitude);
            samples[(start + i) * 2] = sample;
            samples[(start + i) * 2 + 1] = sample;
        }
    }
}
