namespace Melvalin.Avalonia.Services;

/// <summary>
/// Background work whose failure is logged under its name instead of being lost or crashing.
/// </summary>
internal static class SafeTask
{
    /// <summary>
    /// Exceptions, including cancellation, are logged and not rethrown, so the returned task always
    /// completes successfully and awaiting it reveals no failure.
    /// </summary>
    public static Task Run(Func<Task> action, string name = "")
    {
        return Task.Run(async () =>
        {
            try
            {
                await action().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogFailure(name, ex);
            }
        });
    }

    public static Task Run(Action action, string name = "")
    {
        return Task.Run(() =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                LogFailure(name, ex);
            }
        });
    }

    public static void FireAndForget(Func<Task> action, string name = "")
    {
        Task task;
        try
        {
            // A throw raised before action returns its task is caught here as well.
            task = action();
        }
        catch (Exception ex)
        {
            LogFailure(name, ex);
            return;
        }

        FireAndForget(task, name);
    }

    /// <summary>
    /// Cancellation is ignored without logging. Every other failure is caught, so nothing escapes
    /// the async void.
    /// </summary>
    public static async void FireAndForget(Task task, string name = "")
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            LogFailure(name, ex);
        }
    }

    private static void LogFailure(string name, Exception ex)
    {
        LogHelper.Log($"[SafeTask] {name} failed: {ex.Message}", ex);
    }
}
