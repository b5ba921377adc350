/*
 * Sends unhandled exceptions from the process, from unobserved tasks and from the UI dispatcher to
 * Report, which writes them to the local log and starts a background client error report. Each
 * registration method uses an interlocked flag so its handlers attach once. Only the UI
 * registration clears its flag after a failure, which allows a later retry. UI exceptions are
 * caught and marked handled, and unobserved task exceptions are marked observed.
 */
using Avalonia.Threading;

namespace Melvalin.Avalonia.Services
{
    internal static class GlobalExceptionHandler
    {
        private static int _processHandlersRegistered;
        private static int _uiHandlersRegistered;

        public static void RegisterProcessHandlers()
        {
            // Exchange makes this a one-time switch: any second call sees 1 and returns.
            if (Interlocked.Exchange(ref _processHandlersRegistered, 1) == 1)
                return;

            AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskSchedulerUnobservedTaskException;
        }

        public static void RegisterUiThreadHandlers()
        {
            if (Interlocked.CompareExchange(ref _uiHandlersRegistered, 1, 0) != 0)
                return;

            try
            {
                Dispatcher.UIThread.UnhandledExceptionFilter += DispatcherUnhandledExceptionFilter;
                Dispatcher.UIThread.UnhandledException += DispatcherUnhandledException;
            }
            catch (Exception ex)
            {
                // Resetting the flag lets a later call try the registration again.
                Interlocked.Exchange(ref _uiHandlersRegistered, 0);
                Report("Dispatcher handler registration failed", ex);
            }
        }

        public static void Report(string source, Exception exception)
        {
            // Skips cancellations, including derived types such as TaskCanceledException.
            if (exception is OperationCanceledException)
                return;

            var message = $"[{source}] {exception}{Environment.NewLine}";
            LogHelper.Log(message);
            SendReport(message);
        }

        private static void DispatcherUnhandledExceptionFilter(object? sender, DispatcherUnhandledExceptionFilterEventArgs e)
        {
            // Asks the dispatcher to catch the exception so that the UnhandledException handler
            // below receives it.
            e.RequestCatch = true;
        }

        private static void DispatcherUnhandledException(object? sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Report("UI Thread", e.Exception);
            e.Handled = true;
        }

        private static void CurrentDomainUnhandledException(object? sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception exception)
            {
                Report("Background Thread", exception);
                return;
            }

            // Null payloads are ignored. Any other non-Exception object is logged and reported
            // using its string form.
            if (e.ExceptionObject == null)
                return;

            var message = $"[Background Thread] {e.ExceptionObject}{Environment.NewLine}";
            LogHelper.Log(message);
            SendReport(message);
        }

        private static void TaskSchedulerUnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            Report("Task", e.Exception);
            e.SetObserved();
        }

        private static void SendReport(string message)
        {
            try
            {
                // Runs the report as fire-and-forget on the thread pool, so the handler does not
                // wait on the network send.
                _ = Task.Run(() => ClientErrorReporter.SendClientErrorWithLogAsync(AppState.UserId, message));
            }
            catch
            {
                // The local application log is the last-resort fallback.
            }
        }
    }
}
