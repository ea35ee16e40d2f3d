using PerfectAudioshots.Types;

namespace PerfectAudioshots.Audio;

/// <summary>Воспроизведение сигналов подтверждения; результат — отметка конца сигнала.</summary>
public interface ICuePlayer
{
    /// <summary>
    /// volume runs from 0 to 100. At 0 or below nothing is played.
    /// </summary>
    Task<long> PlayAsync(SoundCue cue, int volume);
}
