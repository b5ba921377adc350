using Avalonia.Controls;
using Melvalin.Avalonia.Views;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Opens the session history window over the chat history files saved on this machine; a window
/// already open is brought forward and moved to the requested date.
/// </summary>
internal static class SessionHistoryWindowService
{
    private static SessionHistoryWindow? _openWindow;

    public static async Task OpenAsync(
        Window owner,
        Window? mainWindow = null,
        string? theme = null,
        DateOnly? sessionDate = null)
    {
        if (_openWindow is { IsVisible: true } openWindow)
        {
            if (sessionDate is { } date)
                openWindow.ShowDay(date, null);
            openWindow.Activate();
            return;
        }

        var files = FindHistoryFiles();
        var document = await SessionHistoryReader.ReadAsync(files);
        var window = new SessionHistoryWindow(document, files, SessionHistoryThemeService.ResolvePalette(theme), sessionDate);
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_openWindow, window))
                _openWindow = null;
        };
        _openWindow = window;
        window.Show(owner.IsVisible ? owner : mainWindow ?? owner);
    }

    internal static IReadOnlyList<string> FindHistoryFiles()
    {
        var directory = UserDataPaths.ChatHistoryDirectory;
        if (!Directory.Exists(directory))
            return [];

        return Directory.GetFiles(directory, "*.txt").Order(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
