namespace PerfectAudioshots.Audio;

/// <summary>Освобождение выполняет действие один раз, повторные вызовы ничего не делают.</summary>
public sealed class DisposableAction(Action action) : IDisposable
{
    private Action? _action = action;

    /// <summary>The action is taken out atomically, so two threads disposing at once run it once.</summary>
    public void Dispose() => Interlocked.Exchange(ref _action, null)?.Invoke();
}
