/*
 * Renders one day of session history as a rounded card that stacks one SessionHistorySessionView
 * per session, in the order of day.Sessions. The same callbacks, font size and palette are handed
 * to every session view. The list kept alongside the panel lets later font changes and scroll
 * requests reach each session by its index.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

internal sealed class SessionHistoryDayView : Border
{
    /// <summary>
    /// Mirrors content.Children in the same order as day.Sessions, so an index here is also a
    /// session's index within the day.
    /// </summary>
    private readonly List<SessionHistorySessionView> _sessionViews = new();

    internal double CurrentFontSize { get; private set; } = 14;

    public SessionHistoryDayView(
        SessionHistoryDay day,
        Action<string> openScreenshot,
        Action<string> copyScreenshot,
        double fontSize = 14,
        ApplicationThemePalette? themePalette = null)
    {
        CurrentFontSize = fontSize;
        // A palette passed in by the caller wins; otherwise the configured palette is resolved
        // once here and shared by every session below.
        var palette = themePalette ?? SessionHistoryThemeService.ResolveConfiguredPalette();
        CornerRadius = new CornerRadius(16);
        Padding = new global::Avalonia.Thickness(24);
        Background = ApplicationThemeService.CreateBrush(palette.CardBackground, "#000000");
        BorderBrush = ApplicationThemeService.CreateConfiguredBorderBrush();
        BorderThickness = new global::Avalonia.Thickness(1);
        HorizontalAlignment = HorizontalAlignment.Stretch;

        StackPanel content = new()
        {
            Spacing = 24,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        foreach (SessionHistorySession session in day.Sessions)
        {
            SessionHistorySessionView sessionView = new(session, openScreenshot, copyScreenshot, fontSize, palette);
            _sessionViews.Add(sessionView);
            content.Children.Add(sessionView);
        }

        Child = content;
    }

    public void UpdateFontSize(double fontSize)
    {
        CurrentFontSize = fontSize;
        foreach (SessionHistorySessionView sessionView in _sessionViews)
        {
            sessionView.UpdateFontSize(fontSize);
        }

        InvalidateMeasure();
    }

    public bool BringSessionIntoView(int sessionIndex)
    {
        // Guards both ends of the range: with three sessions, an index of 3 or -1 returns false
        // instead of throwing from the list indexer.
        if (sessionIndex < 0 || sessionIndex >= _sessionViews.Count)
        {
            return false;
        }

        _sessionViews[sessionIndex].BringIntoView();
        return true;
    }
}
