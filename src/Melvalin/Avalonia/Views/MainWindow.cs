using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AvaloniaColor = Avalonia.Media.Color;
using AvaloniaIBrush = Avalonia.Media.IBrush;
using AvaloniaSolidColorBrush = Avalonia.Media.SolidColorBrush;
using AvaloniaTextAlignment = Avalonia.Media.TextAlignment;
using AvaloniaTextTrimming = Avalonia.Media.TextTrimming;
using AvaloniaTextWrapping = Avalonia.Media.TextWrapping;

namespace Melvalin.Avalonia.Views
{
    public partial class MainWindow: ProtectedWindow, IModalDialogCursorProtectionOwner
    {
        private bool HandleProtectedClick(Point windowPoint)
        {
            // An open drop-down is checked first because its popup covers other controls. A click
            // on one of its rows must select that row rather than reach whatever lies underneath.
            if (TrySelectTemplateComboBoxDropDownItemAtPoint(windowPoint))
            {
                return true;
            }
            if (TryOpenTemplateComboBoxAtPoint(windowPoint))
            {
                return true;
            }
            if (QuestionInputRow.IsVisible && QuestionInputTextBox.IsVisible && IsVisualUnderPoint(QuestionInputTextBox, windowPoint))
            {
                ActivateQuestionInputCapture();
                return true;
            }
            // The slider drag is tried before diagram panning, so a slider drawn over a diagram
            // takes the press.
            if (_protectedToolbarSliderDragController?.TryBegin(windowPoint) == true)
            {
                return true;
            }
            if (TryBeginDiagramPanAtPoint(windowPoint))
            {
                return true;
            }
            return false;
        }

        private bool HandleProtectedRightClick(Point windowPoint)
        {
            return _chatMessageHandler?.CopyMessageAtWindowPoint(windowPoint) == true;
        }

        private bool TryOpenTemplateComboBoxAtPoint(Point windowPoint)
        {
            if (TryOpenTemplateComboBoxAtPoint(TemplateComboBox, windowPoint))
            {
                return true;
            }
            return TryOpenTemplateComboBoxAtPoint(MiniTemplateComboBox, windowPoint);
        }

        private bool TrySelectTemplateComboBoxDropDownItemAtPoint(Point windowPoint)
        {
            if (TrySelectTemplateComboBoxDropDownItemAtPoint(TemplateComboBox, windowPoint))
            {
                return true;
            }
            return TrySelectTemplateComboBoxDropDownItemAtPoint(MiniTemplateComboBox, windowPoint);
        }

        private bool TrySelectTemplateComboBoxDropDownItemAtPoint(ComboBox comboBox, Point windowPoint)
        {
            if (!comboBox.IsDropDownOpen || !comboBox.IsEnabled || comboBox.ItemCount <= 0)
            {
                return false;
            }

            for (var index = 0; index < comboBox.ItemCount; index++)
            {
                if (comboBox.ContainerFromIndex(index) is not ComboBoxItem item
                    || !item.IsVisible
                    || !IsVisualUnderPoint(item, windowPoint))
                {
                    continue;
                }

                SelectTemplateIndex(comboBox, index, true);
                return true;
            }

            // This is reached only when no realized container was hit. The selected row is then
            // estimated from the combo box's own window rectangle.
            if (!TryGetControlWindowRect(comboBox, out var comboRectForPopup))
            {
                return false;
            }

            var itemHeight = GetTemplateComboBoxPopupItemHeight(comboBox);
            var popupTop = comboRectForPopup.Bottom;
            // The 2 px on each side widens the accepted area a little beyond the combo box's
            // width.
            var popupLeft = comboRectForPopup.Left - TemplateComboBoxPopupHitPadding;
            var popupRight = comboRectForPopup.Right + TemplateComboBoxPopupHitPadding;
            // A negative offset means the click landed above the popup's assumed top edge, so it
            // cannot be a row.
            var clickOffsetFromPopupTop = windowPoint.Y - popupTop;
            if (windowPoint.X < popupLeft
                || windowPoint.X > popupRight
                || clickOffsetFromPopupTop < 0)
            {
                return false;
            }

            // The fallback assumes the popup opens directly under the combo box, with rows of
            // equal height stacked from index 0. For example, with 24 px rows, a click 50 px below
            // the combo's bottom edge gives floor(50 / 24) = 2, which selects the third item.
            var selectedIndex = (int)Math.Floor(clickOffsetFromPopupTop / itemHeight);
            if (selectedIndex < 0 || selectedIndex >= comboBox.ItemCount)
            {
                return false;
            }
            SelectTemplateIndex(comboBox, selectedIndex, true);
            return true;
        }

        private bool TryOpenTemplateComboBoxAtPoint(ComboBox comboBox, Point windowPoint)
        {
            if (!comboBox.IsVisible || !comboBox.IsEnabled || !IsVisualUnderPoint(comboBox, windowPoint))
            {
                return false;
            }
            comboBox.Focus();
            comboBox.IsDropDownOpen = true;
            return true;
        }

        private static double GetTemplateComboBoxPopupItemHeight(ComboBox comboBox)
        {
            if (comboBox.ContainerFromIndex(0) is ComboBoxItem item
                && item.Bounds.Height > 0)
            {
                return item.Bounds.Height;
            }
            // With no realized first row, the combo box's height stands in for the row height. The
            // value is never below 1, so the division that computes the row index never divides by
            // zero.
            return Math.Max(1, comboBox.Bounds.Height);
        }

        private void HandleProtectedPointerMove(Point windowPoint)
        {
            // While a slider is being dragged, hover and diagram panning are not updated.
            if (_protectedToolbarSliderDragController?.TryUpdate(windowPoint) == true)
            {
                return;
            }

            _hoverActionController?.HandleProtectedPointerMove(windowPoint);
            UpdateDiagramHoverAtPoint(windowPoint);
            ContinueDiagramPanAtPoint(windowPoint);
        }

        private void HandleProtectedPointerLeave()
        {
            _hoverActionController?.EndCurrentHover();
            ClearDiagramHover();
            EndDiagramPan();
        }

        private void HandleProtectedMouseDown(int x, int y)
        {
            HandleProtectedMouseDownForQuestionInput(x, y);
            // Screen pixel coordinates are converted to window coordinates before the diagram hit
            // test.
            TryBeginDiagramPanAtPoint(this.PointToClient(new PixelPoint(x, y)));
        }

        private void HandleProtectedMouseDown(Point windowPoint)
        {
            HandleProtectedMouseDownForQuestionInput(windowPoint);
            TryBeginDiagramPanAtPoint(windowPoint);
        }

        private void HandleProtectedLeftMouseUp(int x, int y)
        {
            // The pan is ended on every left release, including releases the slider consumes.
            EndDiagramPan();
            if (_protectedToolbarSliderDragController?.Finish(this.PointToClient(new PixelPoint(x, y))) == true)
            {
                return;
            }
            HandleProtectedLeftMouseUpForQuestionInput(x, y);
        }

        private void HandleProtectedLeftMouseUp(Point windowPoint)
        {
            EndDiagramPan();
            if (_protectedToolbarSliderDragController?.Finish(windowPoint) == true)
            {
                return;
            }
            HandleProtectedLeftMouseUpForQuestionInput(windowPoint);
        }

        private bool HandleProtectedWheel(Point windowPoint, int delta, bool controlPressed)
        {
            if (delta == 0
                || !ChatDragPanel.IsVisible
                || !ChatScrollViewer.IsVisible
                || !IsVisualUnderPoint(ChatScrollViewer, windowPoint))
            {
                return false;
            }
            // Zooming a diagram needs Ctrl. Without Ctrl the wheel always scrolls the chat, even
            // over a diagram.
            if (controlPressed && TryHandleDiagramWheelAtPoint(windowPoint, delta))
            {
                return true;
            }

            // The handler is told about the scroll before the offset changes.
            _chatMessageHandler?.NotifyUserScrollIntent();
            var runtimeConfig = AppState.RuntimeConfig;
            // The configured font size is used only when it is positive. Otherwise the window's
            // own FontSize is used.
            var fontSize = runtimeConfig?.FontSize > 0
                ? runtimeConfig.FontSize
                : FontSize;
            // A wheel notch is 120 units, and one event always counts as at least one step. For
            // example, a delta of -240 gives 2 steps. With a 14 pt font, a step is
            // max(QuestionInputMinControlHeight, 63) px, so the offset grows by twice that.
            var wheelSteps = Math.Max(1, Math.Abs(delta) / 120.0);
            var pixelsPerStep = Math.Max(QuestionInputMinControlHeight, fontSize * 4.5);
            // A positive delta moves the offset toward 0, which scrolls up. A negative delta
            // scrolls down.
            var deltaY = Math.Sign(delta) * pixelsPerStep * wheelSteps;
            // When the content is shorter than the viewport, the maximum offset is 0 and the
            // scroll position stays pinned at the top.
            var maxOffsetY = Math.Max(0, ChatScrollViewer.Extent.Height - ChatScrollViewer.Viewport.Height);
            var nextOffsetY = Math.Clamp(ChatScrollViewer.Offset.Y - deltaY, 0, maxOffsetY);
            ChatScrollViewer.Offset = new Vector(ChatScrollViewer.Offset.X, nextOffsetY);
            return true;
        }

        private bool TryHandleDiagramWheelAtPoint(Point windowPoint, int delta)
        {
            var diagramView = FindDiagramViewAtPoint<IDiagramPanZoomView>(windowPoint);
            return diagramView != null
                && TryGetPointRelativeToVisual(diagramView.Value.Control, windowPoint) is { } point
                && diagramView.Value.View.TryHandleWheel(point, delta);
        }

        private bool TryBeginDiagramPanAtPoint(Point windowPoint)
        {
            var diagramView = FindDiagramViewAtPoint<IDiagramPanZoomView>(windowPoint);
            if (diagramView == null
                || TryGetPointRelativeToVisual(diagramView.Value.Control, windowPoint) is not { } point
                || !diagramView.Value.View.TryBeginPan(point))
            {
                return false;
            }
            // The control and view that accepted the press are stored. Later moves are then sent
            // to the same view, even after the pointer leaves its bounds.
            _activeDiagramPanningControl = diagramView.Value.Control;
            _activeDiagramPanningView = diagramView.Value.View;
            return true;
        }

        private void ContinueDiagramPanAtPoint(Point windowPoint)
        {
            if (_activeDiagramPanningControl == null
                || _activeDiagramPanningView == null)
            {
                return;
            }
            // Once the panned control can no longer be located in the window, the pan is ended so
            // no stale view stays active.
            if (TryGetPointRelativeToVisual(_activeDiagramPanningControl, windowPoint) is not { } point)
            {
                EndDiagramPan();
                return;
            }
            _activeDiagramPanningView.ContinuePan(point);
        }

        private void EndDiagramPan()
        {
            // EndPan is called before the references are cleared. Calling this with no active pan
            // does nothing.
            _activeDiagramPanningView?.EndPan();
            _activeDiagramPanningControl = null;
            _activeDiagramPanningView = null;
        }

        private void UpdateDiagramHoverAtPoint(Point windowPoint)
        {
            var diagramView = FindDiagramViewAtPoint<IDiagramHoverView>(windowPoint);
            if (diagramView == null
                || TryGetPointRelativeToVisual(diagramView.Value.Control, windowPoint) is not { } point)
            {
                ClearDiagramHover();
                return;
            }
            // When the pointer moves onto a different diagram, the previous view's hover is
            // cleared before the new one is tracked.
            if (!ReferenceEquals(_activeDiagramHoverView, diagramView.Value.View))
            {
                ClearDiagramHover();
            }
            _activeDiagramHoverControl = diagramView.Value.Control;
            _activeDiagramHoverView = diagramView.Value.View;
            diagramView.Value.View.UpdatePointerHover(point);
        }

        private void ClearDiagramHover()
        {
            _activeDiagramHoverView?.ClearPointerHover();
            _activeDiagramHoverControl = null;
            _activeDiagramHoverView = null;
        }

        private (Control Control, T View)? FindDiagramViewAtPoint<T>(Point windowPoint)
            where T : class
        {
            // Descendants are walked in reverse, so controls that come later in the visual tree
            // are tried first. The default tuple has a null view, which this method turns into
            // null.
            var candidate = this.GetVisualDescendants()
                .OfType<Control>()
                .Reverse()
                .Select(control => (control, view: control as T))
                .FirstOrDefault(item => item.view != null && IsVisualUnderPoint(item.control, windowPoint));
            return candidate.view == null ? null : (candidate.control, candidate.view);
        }

        private bool IsVisualUnderPoint(Visual visual, Point windowPoint)
        {
            // When the visual cannot be translated into window coordinates, it counts as not under
            // the point. Only its Bounds size around that translated origin is tested.
            if (visual.TranslatePoint(new Point(0, 0), this) is not { } topLeft)
            {
                return false;
            }
            return new Rect(topLeft, visual.Bounds.Size).Contains(windowPoint);
        }

        private Point? TryGetPointRelativeToVisual(Visual visual, Point windowPoint)
        {
            if (visual.TranslatePoint(new Point(0, 0), this) is not { } topLeft)
            {
                // Null here tells callers the visual is not reachable from this window. Pan and
                // hover treat that as "no target".
                return null;
            }
            return new Point(
                windowPoint.X - topLeft.X,
                windowPoint.Y - topLeft.Y);
        }

        private static bool IsInteractiveDragSource(object? source)
        {
            if (source is not Visual visual)
            {
                return false;
            }
            return HasVisualAncestor<Button>(visual)
                || HasVisualAncestor<TextBox>(visual)
                || HasVisualAncestor<Slider>(visual)
                || HasVisualAncestor<ComboBox>(visual)
                || HasVisualAncestor<ScrollBar>(visual)
                || HasVisualAncestor<UmlDiagramCanvas>(visual)
                || HasVisualAncestor<FlowchartGraphView>(visual);
        }

        private static bool HasVisualAncestor<T>(Visual visual)
            where T : Visual
        {
            for (Visual? current = visual; current != null; current = current.GetVisualParent())
            {
                if (current is T)
                {
                    return true;
                }
            }
            return false;
        }

        private void ApplyAnswerClarifications(RuntimeConfiguration config)
        {
            UiSafe.Do(AnswerClarificationsPanel, () =>
            {
                // The hovered button is forgotten because the buttons it pointed to are about to
                // be removed.
                _hoveredAnswerClarificationButton = null;
                AnswerClarificationsPanel.Children.Clear();

                // Duplicates are removed according to the model's equality, and at most
                // MaxAnswerClarifications buttons are built.
                foreach (var clarification in config.AnswerClarifications
                    .Distinct()
                    .Take(RuntimeConfiguration.MaxAnswerClarifications))
                {
                    AnswerClarificationsPanel.Children.Add(
                        BuildAnswerClarificationButton(clarification, config.AnswerClarificationOpacity));
                }

                // The panel is hidden when there is nothing to show.
                AnswerClarificationsPanel.IsVisible = AnswerClarificationsPanel.Children.Count > 0;
            });
        }

        private Button BuildAnswerClarificationButton(AnswerClarificationModel clarification, double opacity)
        {
            var title = clarification.Title;
            var promptText = clarification.PromptText;
            var restingOpacity = RuntimeConfiguration.ClampAnswerClarificationOpacity(opacity);
            // The title starts fully transparent. It becomes visible only while the button is
            // hovered, as set in SetAnswerClarificationHoverState.
            var textBlock = new TextBlock
            {
                Text = title,
                TextTrimming = AvaloniaTextTrimming.None,
                TextWrapping = AvaloniaTextWrapping.NoWrap,
                TextAlignment = AvaloniaTextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                ClipToBounds = true,
                IsHitTestVisible = false,
                Opacity = 0
            };
            var button = new Button
            {
                Opacity = 1,
                Tag = promptText,
                DataContext = new AnswerClarificationButtonState(title, promptText, restingOpacity, textBlock),
                Content = textBlock
            };
            button.Classes.Add("answer-clarification-button");
            // The resting brushes are applied once when the button is built, before any pointer
            // event arrives.
            UiSafe.Do(button, () => SetAnswerClarificationHoverState(button, title, restingOpacity, false));
            button.PointerEntered += (_, _) => SetAnswerClarificationHoverState(button, title, restingOpacity, true);
            _hoverActionController?.RegisterDelayedAnswerButton(button);
            button.PointerExited += (_, _) => SetAnswerClarificationHoverState(button, title, restingOpacity, false);
            button.Click += async (_, _) => await HandleAnswerClarificationAsync(promptText);
            return button;
        }

        private void UpdateAnswerClarificationHoverAtPoint(Point windowPoint)
        {
            var hoveredButton = FindAnswerClarificationButtonAtPoint(windowPoint);
            // When the same button is still under the pointer, the hover state is not applied
            // again.
            if (ReferenceEquals(hoveredButton, _hoveredAnswerClarificationButton))
            {
                return;
            }

            if (_hoveredAnswerClarificationButton != null)
            {
                SetAnswerClarificationHoverState(_hoveredAnswerClarificationButton, false);
            }

            _hoveredAnswerClarificationButton = hoveredButton;
            if (_hoveredAnswerClarificationButton != null)
            {
                SetAnswerClarificationHoverState(_hoveredAnswerClarificationButton, true);
            }
        }

        private void ClearAnswerClarificationHover()
        {
            if (_hoveredAnswerClarificationButton == null)
            {
                return;
            }

            SetAnswerClarificationHoverState(_hoveredAnswerClarificationButton, false);
            _hoveredAnswerClarificationButton = null;
        }

        private Button? FindAnswerClarificationButtonAtPoint(Point windowPoint)
        {
            return this.GetVisualDescendants()
                .OfType<Button>()
                .Reverse()
                .FirstOrDefault(control =>
                    control.Classes.Contains("answer-clarification-button")
                    && control.Tag is string
                    && control.IsVisible
                    && control.IsEnabled
                    && IsVisualUnderPoint(control, windowPoint));
        }

        private static void SetAnswerClarificationHoverState(
            Button button,
            string text,
            double restingOpacity,
            bool isHovered)
        {
            UiSafe.Do(button, () =>
            {
                button.Opacity = 1;
                if (button.DataContext is AnswerClarificationButtonState state)
                {
                    ApplyAnswerClarificationBrushes(button, restingOpacity, isHovered);
                    state.TextBlock.Text = text;
                    state.TextBlock.Opacity = isHovered ? 1 : 0;
                }
            });
        }

        private static void SetAnswerClarificationHoverState(Button button, bool isHovered)
        {
            if (button.DataContext is AnswerClarificationButtonState state)
            {
                SetAnswerClarificationHoverState(button, state.Title, state.RestingOpacity, isHovered);
            }
        }

        private void ApplyAnswerClarificationButtonsEnabledState()
        {
            if (AnswerClarificationsPanel == null)
            {
                return;
            }

            var isEnabled = CanSubmitManualQuestionInput();
            foreach (var button in AnswerClarificationsPanel.Children.OfType<Button>())
            {
                button.IsEnabled = isEnabled;
            }
        }

        private bool TryHandleAnswerClarificationProtectedClick(Point windowPoint)
        {
            // A missing or blank prompt leaves the click unhandled, so callers can pass it on.
            if (FindAnswerClarificationButtonAtPoint(windowPoint)?.Tag is not string promptText
                || string.IsNullOrWhiteSpace(promptText))
            {
                return false;
            }

            // The submission runs without being awaited because this method must return
            // synchronously. The name string tags the task.
            SafeTask.FireAndForget(
                () => HandleAnswerClarificationAsync(promptText),
                $"{nameof(MainWindow)}.AnswerClarificationProtectedClick");
            return true;
        }

        private async Task HandleAnswerClarificationAsync(string promptText)
        {
            if (string.IsNullOrWhiteSpace(promptText))
            {
                return;
            }

            // Keyboard capture of the question input ends before the prompt is submitted.
            ClearQuestionInputCapture();
            await SubmitQuestionInputAsync(promptText);
        }

        private bool CanSubmitManualQuestionInput()
        {
            return _chatMessageHandler != null && _answerProcessor != null;
        }

        private static HorizontalAlignment ResolveAnswerClarificationsHorizontalAlignment(string? placement)
        {
            return placement switch
            {
                "Center" => HorizontalAlignment.Center,
                "Right" => HorizontalAlignment.Right,
                _ => HorizontalAlignment.Left,
            };
        }

        private static Thickness ResolveAnswerClarificationsMargin(
            string? placement,
            bool placeDirectlyAboveActionButtons)
        {
            var bottom = placeDirectlyAboveActionButtons
                ? 4
                : 1;
            return placement switch
            {
                "Center" => new Thickness(0, 0, 0, bottom),
                "Right" => new Thickness(0, 0, 72, bottom),
                _ => new Thickness(0, 0, 72, bottom),
            };
        }

        private static void ApplyAnswerClarificationBrushes(
            Button button,
            double restingOpacity,
            bool isHovered)
        {
            var opacity = isHovered
                ? 1
                : RuntimeConfiguration.ClampAnswerClarificationOpacity(restingOpacity);
            var theme = ApplicationThemeService.NormalizeTheme(AppState.Config.GetString("Theme", "Light"));
            var palette = ApplicationThemeService.GetPalette(theme);
            var isDark = string.Equals(theme, "Dark", StringComparison.OrdinalIgnoreCase);
            // Dark-theme colours are fixed values. Other themes take their colours from the
            // palette, and a hovered button uses the pressed colour.
            var colorHex = isDark
                ? (isHovered ? "#3F6F7A" : "#2F5A64")
                : (isHovered ? palette.ButtonPressedBackground : palette.ButtonHoverBackground);
            // In the dark theme, a resting button's border keeps at least 0.75 opacity, even when
            // the background is faded further.
            var borderOpacity = isDark && !isHovered
                ? Math.Max(opacity, 0.75)
                : opacity;
            button.Background = CreateAnswerClarificationBrush(colorHex, opacity);
            button.BorderBrush = CreateAnswerClarificationBrush(
                ApplicationThemeService.GetConfiguredBorderColor(AppState.Config, palette),
                borderOpacity);
            button.Foreground = ApplicationThemeService.CreateBrush(palette.Foreground, "#000000");
        }

        private static AvaloniaIBrush CreateAnswerClarificationBrush(string? color, double opacity)
        {
            var value = ApplicationThemeService.NormalizeHexColor(color, "#3A3A3A");
            var parsedColor = AvaloniaColor.Parse(value);
            // Only the alpha channel is scaled. For example, an opaque colour (A = 255) at opacity
            // 0.4 becomes alpha 102. Opacity is clamped to 0..1 first.
            return new AvaloniaSolidColorBrush(AvaloniaColor.FromArgb(
                (byte)Math.Round(parsedColor.A * Math.Clamp(opacity, 0, 1)),
                parsedColor.R,
                parsedColor.G,
                parsedColor.B));
        }

        internal IDisposable SuspendExternalPageWindowPositionSaving()
        {
            // Suspensions are counted, so nested scopes stack. The timer is stopped so a pending
            // position save does not fire while saving is suspended.
            _externalPageWindowPositionSaveSuspendCount++;
            _windowPositionSaveTimer.Stop();
            return new ExternalPageWindowPositionSaveScope(this);
        }

        private bool IsExternalPageWindowPositionSavingSuspended()
        {
            return _externalPageWindowPositionSaveSuspendCount > 0;
        }

        private void ResumeExternalPageWindowPositionSaving()
        {
            // The guard keeps the count from going below zero when a scope is released more times
            // than it was taken.
            if (_externalPageWindowPositionSaveSuspendCount > 0)
            {
                _externalPageWindowPositionSaveSuspendCount--;
            }
            // A save that was scheduled before resuming is dropped as well.
            _windowPositionSaveTimer.Stop();
        }

        private void InitializeHotkeys()
        {
            // Any earlier service is disposed before it is replaced, so only one instance is ever
            // held.
            _hotkeyService?.Dispose();
            _hotkeyService = new GlobalHotkeyService(ExecuteHotkeyActionAsync);
            // The service reads the capture flag through a delegate, so it always sees the current
            // value.
            _hotkeyService.IsKeyboardCaptureActive = () => _questionInputCaptureActive;
            _hotkeyService.KeyboardCaptureKeyDown = TryHandleQuestionInputGlobalKey;
            _hotkeyService.GlobalMouseDown = HandleGlobalMouseDownForQuestionInput;
            _hotkeyService.GlobalLeftMouseUp = HandleGlobalLeftMouseUpForQuestionInput;
            _hotkeyService.Reload();
        }

        private void ReloadHotkeys()
        {
            ReloadHotkeys(HotkeysConfigStore.Load());
        }

        private void ReloadHotkeys(IReadOnlyList<HotkeyActionConfig> actions)
        {
            _hotkeyService?.Reload(actions);
            RefreshSwitchTabGesture(actions);
        }

        private void DisposeHotkeys()
        {
            _hotkeyService?.Dispose();
            _hotkeyService = null;
        }

        private bool TryHandleLocalHotkey(KeyEventArgs e)
        {
            if (_hotkeyService?.TryHandleLocalKey(e) != true)
            {
                return false;
            }
            // The key is marked handled only when the hotkey service consumed it.
            e.Handled = true;
            return true;
        }

        private async Task RunAnswerClarificationHotkeyAsync(string clarificationId)
        {
            // When no runtime configuration is loaded yet, it is reloaded before the clarification
            // is looked up.
            var config = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig();
            var clarification = config.AnswerClarifications.FirstOrDefault(x =>
                string.Equals(x.Id, clarificationId, StringComparison.OrdinalIgnoreCase));
            if (clarification == null || string.IsNullOrWhiteSpace(clarification.PromptText))
            {
                LogHelper.Log($"[UserAction] Answer clarification hotkey skipped: clarification was not found. id={clarificationId}");
                return;
            }

            await HandleAnswerClarificationAsync(clarification.PromptText);
        }
    }
}
