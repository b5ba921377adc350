/*
 * Builds one rounded, bordered card for a history session: an optional centered time range, then
 * each entry in order as either a screenshot view or a message view. Screenshot views pass their
 * open and copy requests straight to the caller's callbacks. Message views are kept so that later
 * font size changes can reach them. UpdateFontSize resizes the time line and every kept message
 * view, then asks for a new layout.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

internal sealed class SessionHistorySessionView : Border
{
    /// <summary>
    /// Holds only message views, not screenshot views, because only message views take font size
    /// updates.
    /// </summary>
    private readonly List<SessionHistoryMessageView> _messageViews;
    /// <summary>
    /// Stays null when the session has neither a start nor an end, so UpdateFontSize skips it.
    /// </summary>
    private TextBlock? _timeText;

    public SessionHistorySessionView(
        SessionHistorySession session,
        Action<string> openScreenshot,
        Action<string> copyScreenshot,
        double fontSize = 14,
        ApplicationThemePalette? themePalette = null)
    {
        // An explicit palette wins; otherwise the configured palette is resolved.
        var palette = themePalette ?? SessionHistoryThemeService.ResolveConfiguredPalette();

        CornerRadius = new CornerRadius(12);
        Padding = new Thickness(18);
        Background = ApplicationThemeService.CreateBrush(
            palette.ContentBackground,
            SessionHistoryThemeService.DefaultPalette.ContentBackground);
        BorderBrush = ApplicationThemeService.CreateConfiguredBorderBrush();
        BorderThickness = new Thickness(1);

        var content = new StackPanel
        {
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        _messageViews = [];

        // The time line appears when either bound is present, and a missing side shows as a dash;
        // for example, start "09:00" with no end gives "09:00 — —".
        if (!string.IsNullOrWhiteSpace(session.Start) || !string.IsNullOrWhiteSpace(session.End))
        {
            _timeText = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                FontSize = Math.Max(10, fontSize - 1),
                FontWeight = FontWeight.Medium,
                Foreground = ApplicationThemeService.CreateBrush(
                    palette.MutedForeground,
                    SessionHistoryThemeService.DefaultPalette.MutedForeground),
                Margin = new Thickness(0, 0, 0, 4)
            };

            var start = string.IsNullOrWhiteSpace(session.Start) ? "—" : session.Start;
            var end = string.IsNullOrWhiteSpace(session.End) ? "—" : session.End;

            UiSafe.Do(_timeText, () => _timeText.Text = $"{start} — {end}");
            content.Children.Add(_timeText);
        }

        foreach (var entry in session.Entries)
        {
            if (entry.IsScreenshot)
            {
                var screenshotView = new SessionHistoryScreenshotView(entry.ScreenshotPath);
                screenshotView.ScreenshotRequested += openScreenshot;
                screenshotView.ScreenshotCopyRequested += copyScreenshot;
                content.Children.Add(screenshotView);
                // Screenshot entries get no message view, so they are never added to
                // _messageViews.
                continue;
            }

            var messageView = new SessionHistoryMessageView(entry, fontSize, palette);
            _messageViews.Add(messageView);
            content.Children.Add(messageView);
        }

        Child = content;
    }

    public void UpdateFontSize(double fontSize)
    {
        if (_timeText is not null)
            _timeText.FontSize = Math.Max(10, fontSize - 1);

        foreach (var messageView in _messageViews)
            messageView.UpdateFontSize(fontSize);

        // New font sizes change the children's desired sizes, so the card is measured again.
        InvalidateMeasure();
    }
}
