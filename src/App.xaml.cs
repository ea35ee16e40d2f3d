/*
 * Starts the app as a single instance. A second launch forwards its arguments to the running copy
 * and quits, warning only if the copy does not answer. The first instance opens the log, listens
 * for forwarded commands and hooks three sources of unhandled errors. It then hands the guard to
 * the controller and awaits its start.
 */
using System.Windows;
using PerfectAudioshots.Core;
using PerfectAudioshots.Infrastructure;

namespace PerfectAudioshots;

public partial class App : Application
{
    private AppController? _controller;
    private InstanceGuard? _guard;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // parsed before the instance check but used only by the first instance; forwarded launches
        // send the raw arguments instead.
        var command = CommandLine.Parse(e.Args);

        _guard = new InstanceGuard();
        if (!_guard.IsFirst)
        {
            // a false result means the running copy got no command, so the user is told before
            // this process quits.
            if (!InstanceGuard.Send(e.Args))
                MessageBox.Show("Perfect Audioshots уже запущен, но не ответил на команду.", "Perfect Audioshots",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            _guard.Dispose();
            _guard = null;
            Shutdown();
            return;
        }

        Log.Init(AppPaths.LogFolder);
        _guard.StartListening();

        DispatcherUnhandledException += OnDispatcherException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainException;
        TaskScheduler.UnobservedTaskException += OnTaskException;

        try
        {
            // a failure here or in StartAsync shuts down with exit code 1.
            _controller = new AppController(_guard);
            await _controller.StartAsync(command);
        }
        catch (Exception ex)
        {
            Log.Error("Программа не запустилась.", ex);
            MessageBox.Show("Perfect Audioshots не запустился: " + ex.Message,
                "Perfect Audioshots", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        // выключение Windows: аудио гасим до завершения процесса
        _controller?.ShutdownForSession();
        base.OnSessionEnding(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _controller?.Dispose();
        // the guard is disposed here only when no controller was ever created; otherwise the
        // controller received it.
        if (_controller == null) _guard?.Dispose();
        Log.Info("Программа закрыта.");
        base.OnExit(e);
    }

    private void OnDispatcherException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // ошибка интерфейса не валит программу: пишем в журнал и живём дальше
        Log.Error("Необработанная ошибка в интерфейсе.", e.Exception);
        // marking it handled keeps the dispatcher and the window alive.
        e.Handled = true;
    }

    private static void OnDomainException(object sender, UnhandledExceptionEventArgs e)
    {
        // no Handled flag exists here; a non-Exception object arrives as null.
        Log.Error("Необработанная ошибка, программа будет закрыта.", e.ExceptionObject as Exception);
    }

    private static void OnTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Log.Error("Необработанная ошибка фоновой задачи.", e.Exception);
        // marking it observed keeps the runtime from escalating the fault.
        e.SetObserved();
    }
}
