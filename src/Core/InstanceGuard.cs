/*
 * Keeps one running copy per session with a named mutex taken at construction, and IsFirst reports
 * whether this process created it. A later copy calls Send to write its arguments to a named pipe
 * tied to the user name and session. The first copy's background loop accepts one connection at a
 * time, reads until the sender closes, and splits the text on newlines. It hands the commands to
 * the handler, or queues them until Listen assigns one.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using PerfectAudioshots.Infrastructure;
using PerfectAudioshots.Infrastructure.Interop;

namespace PerfectAudioshots.Core;

/// <summary>
/// Не даёт запуститься второй копии и передаёт аргументы запуска уже запущенному экземпляру.
/// </summary>
public sealed class InstanceGuard : IDisposable
{
    /// <summary>
    /// The "Local\" prefix limits the mutex to the current session.
    /// </summary>
    private const string MutexName = "Local\\PerfectAudioshots.Instance";
    private const int ConnectTimeoutMs = 5000;
    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentQueue<string[]> _pending = new();
    private readonly object _lock = new();
    private Action<string[]>? _received;
    private int _disposed;

    public InstanceGuard()
    {
        // owned is true only when this call created the mutex, and only then does the constructing
        // thread hold it.
        _mutex = new(initiallyOwned: true, MutexName, out var owned);
        IsFirst = owned;
    }

    public bool IsFirst { get; }

    /// <summary>
    /// The user name and session id keep other users and sessions from reaching this pipe.
    /// </summary>
    private static string PipeName => "PerfectAudioshots." + Environment.UserName
        + "." + System.Diagnostics.Process.GetCurrentProcess().SessionId;

    /// <summary>
    /// Передаёт аргументы запуска уже запущенному экземпляру и не ждёт ответа.
    /// Возвращает false, если канал не ответил за пять секунд или недоступен.
    /// </summary>
    public static bool Send(IReadOnlyList<string> args)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // Waits at most ConnectTimeoutMs (5000 ms). A TimeoutException is caught below and
            // returns false.
            client.Connect(ConnectTimeoutMs);
            // Разрешаем принимающему процессу вывести своё окно на передний план.
            if (NativeMethods.GetNamedPipeServerProcessId(client.SafePipeHandle, out var server))
                NativeMethods.AllowSetForegroundWindow((int)server);
            // Arguments are joined with '\n'. Disposing the client ends the stream, which lets the
            // reader's ReadToEndAsync finish.
            var bytes = Encoding.UTF8.GetBytes(string.Join('\n', args));
            client.Write(bytes);
            client.Flush();
            return true;
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Слушает команды по одной, каждую читая до конца, в фоновой задаче.
    /// </summary>
    public void StartListening() => Task.Run(ListenAsync);

    /// <summary>
    /// Назначает обработчик команд и сразу передаёт ему те, что пришли раньше.
    /// </summary>
    public void Listen(Action<string[]> received)
    {
        // Sharing the lock with Deliver means a command cannot be queued after the drain and then
        // missed, and none is delivered twice.
        lock (_lock)
        {
            _received = received;
            while (_pending.TryDequeue(out var args)) received(args);
        }
    }

    public void Dispose()
    {
        // Only the first Dispose call proceeds. Later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        _stop.Cancel();
        // Release is attempted only if the mutex was created here. A release from a thread that
        // does not own the mutex throws ApplicationException, which is logged.
        try { if (IsFirst) _mutex.ReleaseMutex(); }
        catch (ApplicationException exception) { Log.Warn("Мьютекс экземпляра не освобождён: " + exception.Message); }
        _mutex.Dispose();
    }

    private async Task ListenAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // Only one server instance is allowed, so a fresh server is created for each
                // connection and disposed after it.
                var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                try
                {
                    // Cancelling _stop in Dispose throws OperationCanceledException, which ends
                    // the loop.
                    await server.WaitForConnectionAsync(_stop.Token);
                    using var reader = new StreamReader(server, Encoding.UTF8);
                    var text = await reader.ReadToEndAsync(_stop.Token);
                    // Empty text gives an empty array rather than one empty argument.
                    var args = text.Length == 0 ? [] : text.Split('\n');
                    Log.Info("Команда от другого экземпляра: " + (text.Length == 0 ? "(пусто)" : text.Replace('\n', ' ')) + ".");
                    Deliver(args);
                }
                finally { await server.DisposeAsync(); }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception exception)
            {
                Log.Warn("Канал команд: " + exception.Message);
                // Other errors pause the loop for 500 ms before a new server is created, so a
                // lasting failure does not spin the loop.
                await Task.Delay(500);
            }
        }
    }

    private void Deliver(string[] args)
    {
        lock (_lock)
        {
            // The handler runs inside the lock on the listener thread, and commands are queued
            // while no handler is set.
            if (_received is { } received) received(args);
            else _pending.Enqueue(args);
        }
    }
}
