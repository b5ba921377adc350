/*
 * Shows a dialog with a title, a body and one OK button that closes it with a true result. The
 * public constructors treat their strings as translation keys. CreateWithText takes literal
 * strings and converts escaped line breaks. CreateWithContent puts any control in place of the
 * text. Every path loads the XAML first, sets content inside UiSafe.Do, and activates the window
 * once it has opened.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using ChatWindow.Localization;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views
{
    public partial class MessageDialogWindow : ProtectedWindow
    {
        public MessageDialogWindow()
            : this("training_window_title", string.Empty)
        {
        }

        public MessageDialogWindow(string titleKey, string messageKey)
            : this(titleKey, messageKey, true)
        {
        }

        public static MessageDialogWindow CreateWithText(string title, string message)
        {
            return new MessageDialogWindow(title, message, false);
        }

        public static MessageDialogWindow CreateWithContent(string title, Control content)
        {
            return new MessageDialogWindow(title, content);
        }

        /// <summary>
        /// When translate is false, title and message are literal text rather than keys.
        /// </summary>
        private MessageDialogWindow(string title, string message, bool translate)
        {
            // Must come first, because TitleText, MessageText and OkButton exist only after the
            // XAML is loaded.
            InitializeComponent();

            UiSafe.Do(this, () =>
            {
                Title = translate ? TranslationManager.GetUiTranslation(title) : NormalizeText(title);
                TitleText.Text = Title;
                SetMessageText(translate ? TranslationManager.GetUiTranslation(message) : NormalizeText(message));

                OkButton.Content = TranslationManager.GetUiTranslation("intro_ok");
            });

            // Activation waits for Opened because the window is not shown yet while the
            // constructor runs.
            Opened += (_, _) =>
            {
                Activate();
            };
        }

        private MessageDialogWindow(string title, Control content)
        {
            InitializeComponent();

            UiSafe.Do(this, () =>
            {
                Title = NormalizeText(title);
                TitleText.Text = Title;
                MessageContentHost.Content = content;

                OkButton.Content = TranslationManager.GetUiTranslation("intro_ok");
            });

            Opened += (_, _) =>
            {
                Activate();
            };
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // A caller awaiting ShowDialog receives true.
            Close(true);
        }

        /// <summary>
        /// Replaces the two-character sequence backslash-n with Environment.NewLine, so "a\\nb"
        /// becomes two lines. Null and empty input is returned as it is.
        /// </summary>
        private static string NormalizeText(string text)
        {
            return string.IsNullOrEmpty(text)
                ? text
                : text.Replace("\\n", Environment.NewLine, StringComparison.Ordinal);
        }

        private void SetMessageText(string message)
        {
            LinkTextBlockHelper.SetTextWithLinks(MessageText, message);
        }
    }
}
