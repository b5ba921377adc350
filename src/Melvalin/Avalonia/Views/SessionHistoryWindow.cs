using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Host of the session history: the calendar and the session list on the left, the chosen day on
/// the right; the toolbar changes the text size, asks the server for the day's statistics and
/// saves the history files as a zip archive.
/// </summary>
internal sealed class SessionHistoryWindow : ProtectedWindow
{
    private readonly SessionHistoryDocument _document;
    private readonly IReadOnlyList<string> _files;
    private readonly ApplicationThemePalette _palette;
    private readonly SessionHistoryCalendarView _calendar = new();
    private readonly SessionHistorySessionListView _sessionList = new();
    /// <summary>
    /// With horizontal scrolling disabled, the day view is measured to the viewport width instead
    /// of growing sideways.
    /// </summary>
    private readonly ScrollViewer _dayScroll = new() { HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    private readonly TextBlock _dayTitle = new() { FontSize = 16, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _statusText = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10), IsVisible = false };
    private readonly Button _statisticsButton = new() { Content = "Статистика дня" };
    private readonly Button _exportButton = new() { Content = "Скачать архив" };
    private SessionHistoryDayView? _dayView;
    private int _fontSize;

    public SessionHistoryWindow(
        SessionHistoryDocument document,
        IReadOnlyList<string> files,
        ApplicationThemePalette palette,
        DateOnly? sessionDate = null)
    {
        _document = document;
        _files = files;
        _palette = palette;
        // Loaded once here; ChangeFontSize keeps _fontSize and the store in step.
        _fontSize = SessionHistoryFontSizeStore.Load();

        Title = "История сессий";
        Width = 1120;
        Height = 760;
        MinWidth = 760;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = ApplicationThemeService.CreateBrush(palette.WindowBackground, SessionHistoryThemeService.DefaultPalette.WindowBackground);
        Foreground = ApplicationThemeService.CreateBrush(palette.Foreground, SessionHistoryThemeService.DefaultPalette.Foreground);

        var smallerButton = new Button { Content = "A−" };
        var largerButton = new Button { Content = "A+" };
        smallerButton.Click += (_, _) => ChangeFontSize(-1);
        largerButton.Click += (_, _) => ChangeFontSize(1);
        _statisticsButton.Click += async (_, _) => await ShowStatisticsAsync();
        _exportButton.Click += async (_, _) => await ExportArchiveAsync();

        var toolbar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 12) };
        toolbar.Children.Add(_dayTitle);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { smallerButton, largerButton, _statisticsButton, _exportButton }
        };
        Grid.SetColumn(buttons, 1);
        toolbar.Children.Add(buttons);

        var left = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), RowSpacing = 12 };
        left.Children.Add(_calendar);
        Grid.SetRow(_sessionList, 1);
        left.Children.Add(_sessionList);

        var right = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        right.Children.Add(toolbar);
        // The toolbar and the status text dock at the top in that order. The last child,
        // _dayScroll, fills the rest.
        DockPanel.SetDock(_statusText, Dock.Top);
        right.Children.Add(_statusText);
        right.Children.Add(_dayScroll);

        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("300,*"), ColumnSpacing = 16, Margin = new Thickness(16) };
        root.Children.Add(left);
        Grid.SetColumn(right, 1);
        root.Children.Add(right);
        Content = root;

        _calendar.DateSelected += date => ShowDay(date, null);
        _sessionList.SessionSelected += reference => ShowDay(reference.Date, reference.SessionIndex);

        _sessionList.SetDocument(document);
        var dates = document.Days.Select(day => day.Date).ToList();
        // The date asked for, or the latest day with history.
        var initialDate = sessionDate is { } requested && dates.Contains(requested)
            ? requested
            : dates.LastOrDefault();
        _calendar.SetDates(dates, initialDate);
        // With no days, ShowEmpty disables statistics, but export stays available.
        if (dates.Count > 0)
            ShowDay(initialDate, null);
        else
            ShowEmpty();
        // Applied after the whole tree is built, so it reaches every control created above.
        ChatWindow.Localization.TranslationManager.ApplyTranslations(this);
    }

    internal DateOnly? ShownDate { get; private set; }

    internal void ShowDay(DateOnly date, int? sessionIndex)
    {
        var day = _document.Days.FirstOrDefault(d => d.Date == date);
        // Dates with no day in the document are ignored, and the shown day stays as it was.
        if (day is null)
            return;

        // The day view is rebuilt, with the current font size, only when the date changes. Picking
        // another session of the same day keeps the view and just scrolls to it.
        if (ShownDate != date)
        {
            ShownDate = date;
            // The title always uses Russian day and month names, whatever the current culture.
            _dayTitle.Text = date.ToDateTime(TimeOnly.MinValue).ToString("d MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));
            _dayView = new SessionHistoryDayView(day, OpenScreenshot, CopyScreenshot, _fontSize, _palette);
            _dayScroll.Content = _dayView;
            _dayScroll.Offset = default;
            _statusText.IsVisible = false;
        }

        _calendar.SelectDate(date);
        _sessionList.Select(date, sessionIndex);
        if (sessionIndex is { } index)
            Dispatcher.UIThread.Post(() => _dayView?.BringSessionIntoView(index), DispatcherPriority.Loaded);
    }

    internal void ChangeFontSize(int delta)
    {
        // At either limit of the store's range the size stays the same, and nothing is saved or
        // redrawn.
        var size = SessionHistoryFontSizeStore.Clamp(_fontSize + delta);
        if (size == _fontSize)
            return;

        _fontSize = size;
        SessionHistoryFontSizeStore.Save(size);
        _dayView?.UpdateFontSize(size);
    }

    /// <summary>
    /// Sends the shown day's text to the server and shows the statistics it computed.
    /// </summary>
    internal async Task ShowStatisticsAsync()
    {
        // With nothing shown, ShownDate is null, no day matches, and no request is sent.
        var day = _document.Days.FirstOrDefault(d => d.Date == ShownDate);
        if (day is null)
            return;

        // Blocks a second request while one is running. The finally re-enables the button even
        // after an error.
        _statisticsButton.IsEnabled = false;
        ShowStatus("Подсчёт статистики…");
        try
        {
            using var service = new SessionHistoryStatisticsApiService();
            var statistics = await service.GenerateAsync(SessionHistoryStatisticsTextBuilder.Build(day));
            // Reuses the day title as the date label of the result.
            ShowStatus("Статистика за " + _dayTitle.Text + ":\n" + FormatStatistics(statistics));
        }
        catch (Exception ex)
        {
            LogHelper.Log("[SessionHistory] Statistics failed: " + ex.Message, ex);
            ShowStatus("Не удалось получить статистику: " + ex.Message);
        }
        finally
        {
            _statisticsButton.IsEnabled = true;
        }
    }

    private async Task ExportArchiveAsync()
    {
        try
        {
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Сохранить архив истории",
                SuggestedFileName = $"sessions-{DateTime.Now:yyyy-MM-dd}.zip",
                DefaultExtension = "zip",
                FileTypeChoices = [new FilePickerFileType("ZIP") { Patterns = ["*.zip"] }]
            });
            // A cancelled picker, or a file without a local path, ends the export with no message.
            if (file?.TryGetLocalPath() is not { } path)
                return;

            await ExportArchiveAsync(path);
        }
        catch (Exception ex)
        {
            LogHelper.Log("[SessionHistory] Archive export failed: " + ex.Message, ex);
            ShowStatus("Не удалось сохранить архив: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes straight to the given path without a picker. Unlike the picker overload, it lets
    /// exceptions reach the caller.
    /// </summary>
    internal async Task ExportArchiveAsync(string path)
    {
        // The whole archive is built in memory before anything is written.
        var bytes = await SessionHistoryArchiveBuilder.CreateZipAsync(_files, CancellationToken.None);
        await File.WriteAllBytesAsync(path, bytes);
        ShowStatus("Архив сохранён: " + path);
    }

    /// <summary>
    /// Errors must be caught inside this async void handler; an exception escaping it would go
    /// unhandled on the dispatcher.
    /// </summary>
    private async void OpenScreenshot(string path)
    {
        try
        {
            // A false result reports the path in the status line, while a thrown error is only
            // logged.
            if (!await Launcher.LaunchFileInfoAsync(new FileInfo(path)))
                ShowStatus("Не удалось открыть скриншот: " + path);
        }
        catch (Exception ex)
        {
            LogHelper.Log("[SessionHistory] Screenshot open failed: " + ex.Message, ex);
        }
    }

    private async void CopyScreenshot(string path)
    {
        try
        {
            // Without a clipboard the copy does nothing and shows no status.
            if (Clipboard is null)
                return;
            // The bitmap is disposed only after SetBitmapAsync has finished with it.
            using var bitmap = new Bitmap(path);
            await Clipboard.SetBitmapAsync(bitmap);
            ShowStatus("Скриншот скопирован");
        }
        catch (Exception ex)
        {
            LogHelper.Log("[SessionHistory] Screenshot copy failed: " + ex.Message, ex);
        }
    }

    private void ShowEmpty()
    {
        // Only statistics are disabled; export still archives whatever files were passed in.
        _statisticsButton.IsEnabled = false;
        _dayTitle.Text = "История сессий";
        ShowStatus("История сессий пока пуста.");
    }

    private void ShowStatus(string text)
    {
        _statusText.Text = text;
        _statusText.IsVisible = true;
    }

    private static string FormatStatistics(SessionHistoryStatistics statistics)
    {
        // One line per statistic, as "key: value".
        return string.Join('\n', statistics.Values.Select(pair => pair.Key + ": " + FormatValue(pair.Value)));
    }

    /// <summary>
    /// Nested values flatten onto one line. For example, {"a":1,"b":"x"} becomes "a 1, b x", and
    /// numbers, booleans and null appear as raw JSON text.
    /// </summary>
    private static string FormatValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? string.Empty,
        JsonValueKind.Object => string.Join(", ", value.EnumerateObject().Select(p => p.Name + " " + FormatValue(p.Value))),
        JsonValueKind.Array => string.Join(", ", value.EnumerateArray().Select(FormatValue)),
        _ => value.GetRawText()
    };
}
