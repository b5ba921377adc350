using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Views;

[assembly: AvaloniaTestApplication(typeof(Melvalin.Tests.HeadlessUi))]

namespace Melvalin.Tests;

/// <summary>
/// Runs window tests on the headless Avalonia platform, one UI thread for the whole test run, and
/// the steps those tests share: clicks, key presses, waiting, reading the chat.
/// </summary>
internal static class HeadlessUi
{
    /// <summary>Skia draws, so the images the program encodes (screenshots) hold real pixels.</summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<Application>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public static Task Run(Func<Task> test)
        => HeadlessUnitTestSession.GetOrStartForAssembly(typeof(HeadlessUi).Assembly)
            .Dispatch(async () => { await test(); return true; }, CancellationToken.None);

    /// <summary>The text of the chat's messages: plain, inline-run and markdown views.</summary>
    public static string ChatText(MainWindow window) => string.Join("\n", window.MessagesPanel.GetLogicalDescendants().Select(x => x switch
    {
        MarkdownChatMessageView markdown => markdown.RawText,
        TextBlock { Inlines.Count: > 0 } text => string.Concat(text.Inlines.OfType<global::Avalonia.Controls.Documents.Run>().Select(r => r.Text)),
        TextBlock text => text.Text,
        _ => null
    }).Where(x => !string.IsNullOrEmpty(x)));

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static void PressKey(Window window, Key key, KeyModifiers modifiers) =>
        window.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = modifiers });

    public static async Task WaitUntilAsync(Func<bool> condition) => await WaitForAsync(() => condition() ? "" : null);

    public static async Task<T> WaitForAsync<T>(Func<T?> probe) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < deadline)
        {
            if (probe() is { } value)
                return value;
            await Task.Delay(50);
        }

        throw new TimeoutException("Waited 30 s for " + typeof(T).Name);
    }
}
