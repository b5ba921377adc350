/*
 * Builds in code the visual for a slider thumb: a bordered, rounded Border whose fill and outline
 * both follow one brush resource. It also declares two private enums, one for toast positions
 * (Top, Center) and one for main tab kinds (Chat, Notes).
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit.Editing;
using Melvalin.Avalonia.Services;

using MdAvalonia = LiveMarkdown.Avalonia;

namespace Melvalin.Avalonia.Views
{
    public partial class MainWindow : ProtectedWindow, IModalDialogCursorProtectionOwner
    {
        private static partial class MainWindowXamlBuilder
        {
            /// <summary>
            /// Each call returns a new Border, so no two thumbs share one visual instance.
            /// </summary>
            public static object BuildThumbTemplate(IServiceProvider serviceProvider)
            {
                var border = new Border
                {
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(7)
                };

                // The ! indexer turns the extension into a binding rather than a one-time value,
                // so the brush is looked up again when the resource changes, such as on a theme
                // switch.
                border[!Border.BackgroundProperty] = new DynamicResourceExtension("MainHeaderForegroundBrush");
                border[!Border.BorderBrushProperty] = new DynamicResourceExtension("MainHeaderForegroundBrush");

                return border;
            }
        }

        private enum ToastPlacement
        {
            Top,
            Center
        }

        private enum MainTabKind
        {
            Chat,
            Notes
        }
    }
}
