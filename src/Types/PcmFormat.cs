namespace PerfectAudioshots.Types;

/// <summary>
/// Обработчик оконных сообщений; установка handled прекращает дальнейшую обработку.
/// </summary>
public delegate void MessageHook(int message, nint wParam, nint lParam, ref bool handled);
