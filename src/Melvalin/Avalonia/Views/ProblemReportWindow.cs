using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// The user describes a problem; the text goes to the server's client-error report and the
/// dialog closes with true.
/// </summary>
internal sealed class ProblemReportWindow : ProtectedWindow
{
    private readonly TextBox _textBox;

    public ProblemReportWindow()
    {
        Title = "Сообщить о проблеме";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;

        _textBox = new TextBox { AcceptsReturn = true, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap, Height = 140, Watermark = "Опишите проблему" };
        var sendButton = new Button { Content = "Отправить", HorizontalAlignment = HorizontalAlignment.Right };
        var cancelButton = new Button { Content = "Отмена", HorizontalAlignment = HorizontalAlignment.Right };
        sendButton.Click += async (_, _) =>
        {
            var text = _textBox.Text?.Trim();
            // Empty or whitespace-only text sends nothing and leaves the dialog open.
            if (string.IsNullOrEmpty(text))
                return;

            // Disabled before the await so a second click cannot send the same report twice. It is
            // never re-enabled because the window closes after the send.
            sendButton.IsEnabled = false;
            LogHelper.Log("[UserAction] Problem report sent");
            await ClientErrorReporter.SendClientErrorAsync(AppState.UserId, "[ProblemReport] " + text);
            Close(true);
        };
        cancelButton.Click += (_, _) => Close(false);

        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 10,
            Children =
            {
                _textBox,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancelButton, sendButton } }
            }
        };
    }
}
