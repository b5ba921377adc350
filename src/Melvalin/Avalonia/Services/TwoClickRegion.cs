using System.Drawing;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// One region selection by two clicks at opposite corners, limited to the given bounds. The first
/// click fixes a corner, the second completes the region.
/// </summary>
internal sealed class TwoClickRegion
{
    private readonly Rectangle _bounds;
    private readonly TaskCompletionSource<Rectangle?> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Point? _firstCorner;

    public TwoClickRegion(int left, int top, int width, int height)
    {
        // Extreme bounds mean no restriction; long arithmetic keeps them from overflowing.
        var right = (int)Math.Min(int.MaxValue, (long)left + width);
        var bottom = (int)Math.Min(int.MaxValue, (long)top + height);
        _bounds = Rectangle.FromLTRB(left, top, right, bottom);
    }

    public Task<Rectangle?> Task => _completion.Task;

    public Point? FirstCorner => _firstCorner;

    /// <summary>
    /// Returns true once the region is complete. Two clicks at the same point give no region.
    /// </summary>
    public bool Click(int x, int y)
    {
        var point = new Point(Math.Clamp(x, _bounds.Left, _bounds.Right), Math.Clamp(y, _bounds.Top, _bounds.Bottom));
        if (_firstCorner is not { } first)
        {
            _firstCorner = point;
            return false;
        }

        var region = Rectangle.FromLTRB(Math.Min(first.X, point.X), Math.Min(first.Y, point.Y),
            Math.Max(first.X, point.X), Math.Max(first.Y, point.Y));
        _completion.TrySetResult(region.Width > 0 && region.Height > 0 ? region : null);
        return true;
    }

    public void Cancel() => _completion.TrySetResult(null);
}
