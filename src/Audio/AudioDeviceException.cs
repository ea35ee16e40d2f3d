namespace PerfectAudioshots.Audio;

/// <summary>Устройство звука недоступно; сообщение готово для показа пользователю.</summary>
public sealed class AudioDeviceException(string message, Exception? inner = null) : Exception(message, inner);
