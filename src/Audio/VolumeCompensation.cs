using NAudio.CoreAudioApi;
using PerfectAudioshots.Infrastructure;

namespace PerfectAudioshots.Audio;

/// <summary>
/// Компенсирует программную громкость устройства в захваченном потоке: если устройство
/// не регулирует громкость аппаратно, уровень каналов применяется к записываемому звуку,
/// и здесь он снимается обратным усилением. При аппаратной регулировке ничего не делается.
/// </summary>
internal sealed class VolumeCompensation : IDisposable
{
    private readonly AudioEndpointVolume _volume;
    private readonly bool _software;
    /// <summary>
    /// Always replaced as a whole new array, never edited in place, so readers see a consistent
    /// pair.
    /// </summary>
    private float[] _gains = [1f, 1f];

    public VolumeCompensation(MMDevice device)
    {
        _volume = device.AudioEndpointVolume;
        // With hardware volume the stream is left alone and no event is subscribed.
        _software = !_volume.HardwareSupport.HasFlag(EEndpointHardwareSupport.Volume);
        if (!_software)
            return;

        Update();
        _volume.OnVolumeNotification += OnVolumeChanged;
    }

    public bool IsActive => _software;

    /// <summary>Компенсация в понятном для проверки виде.</summary>
    public string Description
    {
        get
        {
            var compensation = Volatile.Read(ref _gains);
            // Shows the left channel only. A gain of 2 reads as -6.0.
            return $"{-20d * Math.Log10(compensation[0]):F1} дБ";
        }
    }

    /// <summary>Пересчитывает кадры на месте, без копии. Массив усилений читается один раз,
    /// поэтому смена уровня посреди блока не смешивает старые и новые значения.</summary>
    public void Apply(Span<float> frames)
    {
        var gains = Volatile.Read(ref _gains);
        if (gains[0] == 1f && gains[1] == 1f)
            return;

        // i + 1 < Length skips a trailing odd sample instead of reading past the span.
        for (var i = 0; i + 1 < frames.Length; i += 2)
        {
            frames[i] *= gains[0];
            frames[i + 1] *= gains[1];
        }
    }

    public void Dispose()
    {
        if (_software)
            _volume.OnVolumeNotification -= OnVolumeChanged;
    }

    private void OnVolumeChanged(AudioVolumeNotificationData data) => Update();

    /// <summary>Перечитывает уровни каналов; ошибки чтения пишутся в журнал.</summary>
    private void Update()
    {
        // On failure the previous gains stay in effect.
        try
        {
            var gains = new float[] { 1f, 1f };
            for (var channel = 0; channel < 2; channel++)
            {
                // Канал без собственного уровня берёт уровень последнего, без каналов — общий.
                var index = Math.Min(channel, _volume.Channels.Count - 1);
                var level = index >= 0 ? _volume.Channels[index].VolumeLevel : _volume.MasterVolumeLevel;
                // Levels are in dB. -6 dB is about 0.5 linear, so the channel gain is about 2.
                var linear = MathF.Pow(10f, level / 20f);
                // A level so low that linear comes out 0 keeps gain 1 rather than an infinite one.
                gains[channel] = linear > 0 ? 1f / linear : 1f;
            }
            Volatile.Write(ref _gains, gains);
        }
        catch (Exception ex)
        {
            Log.Warn($"Громкость устройства не прочитана: {ex.Message}");
        }
    }
}
