/*
 * Draws a single history entry as a bordered box with a thin colored stripe on the left, an
 * optional bold role label and the entry text rendered by SessionHistoryRichContentView. The
 * speaker picks both the stripe color and the label; a speaker not listed in the switches gets a
 * fallback color and no label. Font size changes are forwarded to the label and the content, so an
 * existing message can be resized in place without rebuilding it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

internal sealed class SessionHistoryMessageView : Border
{
    private readonly SessionHistoryRichContentView _contentView;
    /// <summary>
    /// Stays null when the speaker has no role name, which is why UpdateFontSize checks it before
    /// use.
    /// </summary>
    private readonly TextBlock? _roleText;

    public SessionHistoryMessageView(SessionHistoryEntry entry, double fontSize = 14, ApplicationThemePalette? themePalette = null)
    {
        var palette = themePalette ?? SessionHistoryThemeService.ResolveConfiguredPalette();
        IBrush foreground = ApplicationThemeService.CreateBrush(palette.Foreground, "#000000");
        var accent = GetAccent(entry.Speaker);
        CornerRadius = new CornerRadius(12);
        BorderThickness = new global::Avalonia.Thickness(1);
        BorderBrush = ApplicationThemeService.CreateConfiguredBorderBrush();
        // Uses the stripe's hue at alpha 18 of 255, so the whole box gets a faint tint of the
        // speaker color.
        Background = new SolidColorBrush(global::Avalonia.Media.Color.FromArgb(18, accent.R, accent.G, accent.B));
        // Keeps the stripe and the content from drawing outside the border's bounds.
        ClipToBounds = true;

        // Two columns: a fixed 4-pixel column for the stripe and a star column that takes the
        // remaining width for the text.
        Grid root = new() { ColumnDefinitions = new ColumnDefinitions("4,*") };

        Border stripe = new()
        {
            Background = new SolidColorBrush(accent)
        };
        Grid.SetColumn(stripe, 0);
        root.Children.Add(stripe);

        StackPanel content = new()
        {
            Margin = new global::Avalonia.Thickness(12, 10),
            Spacing = 5
        };
        Grid.SetColumn(content, 1);

        string roleName = GetRoleName(entry.Speaker);
        if (!string.IsNullOrWhiteSpace(roleName))
        {
            // The role label is one point smaller than the body text but never below 10. For
            // example, 14 gives 13, and 10 gives 10 rather than 9.
            _roleText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = Math.Max(10, fontSize - 1),
                Foreground = foreground
            };
            UiSafe.Do(_roleText, () => _roleText.Text = roleName);
            content.Children.Add(_roleText);
        }

        _contentView = new SessionHistoryRichContentView(entry.Text, foreground, fontSize, palette)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        content.Children.Add(_contentView);

        root.Children.Add(content);
        Child = root;
    }

    public void UpdateFontSize(double fontSize)
    {
        if (_roleText is not null)
        {
            // Applies the same rule as the constructor, so a resized label keeps its offset from
            // the body text.
            _roleText.FontSize = Math.Max(10, fontSize - 1);
        }

        _contentView.UpdateFontSize(fontSize);
    }

    private static global::Avalonia.Media.Color GetAccent(SessionHistorySpeaker speaker)
    {
        return speaker switch
        {
            SessionHistorySpeaker.Human => global::Avalonia.Media.Color.Parse("#10B981"),
            SessionHistorySpeaker.Ai => global::Avalonia.Media.Color.Parse("#6366F1"),
            SessionHistorySpeaker.Interviewer => global::Avalonia.Media.Color.Parse("#14B8A6"),
            SessionHistorySpeaker.Candidate => global::Avalonia.Media.Color.Parse("#F97316"),
            SessionHistorySpeaker.Translation => global::Avalonia.Media.Color.Parse("#8B5CF6"),
            SessionHistorySpeaker.System => global::Avalonia.Media.Color.Parse("#64748B"),
            _ => global::Avalonia.Media.Color.Parse("#94A3B8")
        };
    }

    /// <summary>
    /// An empty result for an unlisted speaker is what suppresses the role label in the
    /// constructor.
    /// </summary>
    private static string GetRoleName(SessionHistorySpeaker speaker)
    {
        return speaker switch
        {
            SessionHistorySpeaker.Human => "Человек",
            SessionHistorySpeaker.Ai => "ИИ",
            SessionHistorySpeaker.Interviewer => "Интервьюер",
            SessionHistorySpeaker.Candidate => "Кандидат",
            SessionHistorySpeaker.Translation => "Перевод",
            SessionHistorySpeaker.System => "Система",
            _ => string.Empty
        };
    }
}
