using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using ChatWindow.Localization;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Training;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// The tour of the main window: one step's text at a time, placed beside the control the step
/// is about, with back, next and skip; finishing the last step closes it with true.
/// </summary>
internal sealed class TrainingWindow : ProtectedWindow
{
    private readonly IReadOnlyList<TrainingStep> _steps;
    private readonly Window _mainWindow;
    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap, FontSize = 14 };
    private readonly TextBlock _counter = new() { VerticalAlignment = VerticalAlignment.Center, Opacity = 0.7 };
    private readonly Button _backButton = new() { Content = "Назад" };
    private readonly Button _nextButton = new() { Content = "Далее", Classes = { "primary" } };

    public TrainingWindow(IReadOnlyList<TrainingStep> steps, Window mainWindow)
    {
        _steps = steps;
        _mainWindow = mainWindow;
        Title = TranslationManager.GetUiTranslation("training_window_title");
        Width = 380;
        // The width is fixed and the height follows the step text.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        var palette = ApplicationThemeService.GetPalette(ApplicationThemeService.GetConfiguredTheme(AppState.Config));
        Background = ApplicationThemeService.CreateBrush(palette.TrainingDialogBackground, palette.WindowBackground);
        Foreground = ApplicationThemeService.CreateBrush(palette.Foreground, "#E6E6E6");

        var skipButton = new Button { Content = "Пропустить" };
        skipButton.Click += (_, _) => Close(false);
        // ShowStep ignores an index out of range, so Back on the first step does nothing.
        _backButton.Click += (_, _) => ShowStep(StepIndex - 1);
        _nextButton.Click += (_, _) =>
        {
            // Next on the last step finishes with true, while skipping closes with false. With no
            // steps, the first press of Next closes with true.
            if (StepIndex + 1 < _steps.Count)
                ShowStep(StepIndex + 1);
            else
                Close(true);
        };

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(skipButton);
        buttons.Children.Add(_backButton);
        buttons.Children.Add(_nextButton);
        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        footer.Children.Add(_counter);
        Grid.SetColumn(buttons, 1);
        footer.Children.Add(buttons);
        Content = new StackPanel { Margin = new Thickness(16), Spacing = 14, Children = { _text, footer } };
        TranslationManager.ApplyTranslations(this);

        // Until the window opens, no step is shown and StepIndex is 0.
        Opened += (_, _) => ShowStep(0);
    }

    internal int StepIndex { get; private set; }

    private void ShowStep(int index)
    {
        if (index < 0 || index >= _steps.Count)
            return;

        StepIndex = index;
        var step = _steps[index];
        TrainingStepTextFormatter.SetText(
            _text,
            TranslationManager.GetUiTranslation(step.TextKey),
            TranslationManager.TranslateUiText("определение вопроса"),
            ApplicationThemeService.CreateBrush(ApplicationThemeService.GetPalette(ApplicationThemeService.GetConfiguredTheme(AppState.Config)).Accent));
        // Counting starts at one: index 2 of 5 steps shows "3 / 5".
        _counter.Text = $"{index + 1} / {_steps.Count}";
        _backButton.IsEnabled = index > 0;
        _nextButton.Content = TranslationManager.TranslateUiText(index + 1 < _steps.Count ? "Далее" : "Готово");
        PlaceBeside(step.TargetButtonId);
    }

    /// <summary>
    /// Below the step's control when it is shown, else over the middle of the main window.
    /// </summary>
    private void PlaceBeside(string? targetId)
    {
        // The target is found by name in the main window's name scope. A null or empty id, or no
        // match, uses the fallback placement.
        var target = string.IsNullOrEmpty(targetId) ? null : NameScope.GetNameScope(_mainWindow)?.Find<Control>(targetId);
        // The point is 8 units below the target's bottom-left corner, taken in main-window
        // coordinates and then turned into screen pixels.
        if (target is { IsEffectivelyVisible: true } && target.TranslatePoint(new Point(0, target.Bounds.Height + 8), _mainWindow) is { } point)
        {
            Position = _mainWindow.PointToScreen(point);
            return;
        }

        var center = _mainWindow.PointToScreen(new Point(_mainWindow.Bounds.Width / 2, _mainWindow.Bounds.Height / 3));
        // The width is scaled to pixels to centre the window: 380 at 1.25 is 475 px, so the left
        // edge is 237 px left of the centre. The top sits one third down the main window.
        Position = new PixelPoint(center.X - (int)(Width * DesktopScaling / 2), center.Y);
    }
}
