using System.Drawing;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// On macOS, while the virtual cursor stands in for the real one, a region is picked with two
/// clicks of the virtual cursor, which the protection layer passes to TryHandleClick.
/// </summary>
internal static class MacVirtualCursorRegionSelector
{
    private static readonly object Sync = new();
    private static Func<(bool Enabled, int X, int Y)>? _virtualCursorProvider;
    private static TwoClickRegion? _selection;

    public static bool IsActive
    {
        get
        {
            lock (Sync)
                return _selection != null;
        }
    }

    public static void BindVirtualCursorProvider(Func<(bool Enabled, int X, int Y)> provider)
    {
        _virtualCursorProvider = provider;
    }

    public static bool HasEnabledVirtualCursor() => _virtualCursorProvider?.Invoke().Enabled == true;

    /// <summary>
    /// A new selection replaces one still waiting, which then completes with null.
    /// </summary>
    public static async Task<Rectangle?> SelectRegionAsync(int left, int top, int width, int height)
    {
        var selection = new TwoClickRegion(left, top, width, height);
        lock (Sync)
        {
            _selection?.Cancel();
            _selection = selection;
        }

        try
        {
            return await selection.Task.ConfigureAwait(false);
        }
        finally
        {
            lock (Sync)
            {
                if (ReferenceEquals(_selection, selection))
                    _selection = null;
            }
        }
    }

    public static void CancelActiveSelection()
    {
        lock (Sync)
            _selection?.Cancel();
    }

    /// <summary>
    /// True when the click went to an active selection, so the caller does not pass it on.
    /// </summary>
    public static bool TryHandleClick(int x, int y)
    {
        lock (Sync)
        {
            if (_selection == null)
                return false;

            _selection.Click(x, y);
            return true;
        }
    }
}
