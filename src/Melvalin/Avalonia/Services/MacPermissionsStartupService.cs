/*
 * Decides at startup whether the macOS permissions window must be shown and returns a task that
 * completes when that window closes. Off macOS, after a saved earlier continue, or when every
 * required permission is granted, the task is already complete with true. Otherwise the window's
 * Result becomes the task result, and a true result is saved in config so later startups skip the
 * check.
 */
using System;
using System.Threading.Tasks;
using Melvalin.Avalonia.Views;

namespace Melvalin.Avalonia.Services;

internal static class MacPermissionsStartupService
{
    private const string StartupContinuePressedKey = "MacPermissionsStartupContinuePressed";

    public static Task<bool> EnsureRequiredPermissionsAsync()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return Task.FromResult(true);
        }

        // Checked before any permission query, so after a saved continue the native library isn't
        // loaded here and missing permissions no longer bring up the window.
        if (WasStartupContinuePressed())
        {
            LogHelper.Log("[MacPermissions] Startup window skipped: continue was already pressed before");
            return Task.FromResult(true);
        }

        if (MacPermissionService.AreAllRequiredPermissionsGranted())
        {
            return Task.FromResult(true);
        }

        // Continuations run asynchronously, so code awaiting the task doesn't run inside the
        // Closed handler.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var window = new MacPermissionsWindow();
        window.Closed += (_, _) =>
        {
            if (window.Result)
            {
                MarkStartupContinuePressed();
            }

            completion.TrySetResult(window.Result);
        };

        window.Show();
        return completion.Task;
    }

    private static bool WasStartupContinuePressed()
    {
        return AppState.Config.GetBool(StartupContinuePressedKey, false);
    }

    private static void MarkStartupContinuePressed()
    {
        // Save failures are logged, not thrown, so the Closed handler still completes the task.
        try
        {
            AppState.Config.SetBool(StartupContinuePressedKey, true);
            AppState.Config.Save();
            LogHelper.Log("[MacPermissions] Startup continue press was saved");
        }
        catch (Exception ex)
        {
            LogHelper.Log("[MacPermissions] Failed to save startup continue press: " + ex.Message, ex);
        }
    }
}
