/*
 * Lets the user assign keyboard shortcuts to hotkey actions by typing them into per-action text
 * boxes, then saves them through the view model. Each gesture box carries its action in Tag;
 * gaining focus starts a capture, and key events build a KeyGesture from the held modifiers plus
 * one ordinary key. The capture state lives in three fields shared by the focus and key handlers,
 * which GotFocus resets. Theme colours come from the cached config and are reapplied on load, on
 * application theme changes and on config changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CyroBex.ViewModels;
using CyroBex.Models;
using CyroBex.Utils;
using CyroBex.Services;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyroBex.Views
{
    public partial class HotkeysSettingsWindow : Window
    {
        /// <summary>
        /// Created in the constructor and also used as DataContext, so bindings and the Save
        /// handler work on the same instance.
        /// </summary>
        private HotkeysSettingsViewModel _viewModel;
        /// <summary>
        /// Capture state: the modifiers from the last key event, the key of a completed gesture,
        /// and the action being edited; GotFocus resets the first two.
        /// </summary>
        private KeyModifiers _currentModifiers = KeyModifiers.None;
        private Key? _currentKey = null;
        private HotkeyAction? _editingAction = null;

        public HotkeysSettingsWindow()
        {
            InitializeComponent();
            _viewModel = new HotkeysSettingsViewModel();
            DataContext = _viewModel;

            // The initial position is set far outside normal screen coordinates.
            Position = new Avalonia.PixelPoint(-10000, -10000);

            Opened += (_, _) =>
            {
                // Runs on Opened, so the helper receives a window that is already open.
                WindowCaptureProtectionHelper.ApplyProtectionForWindowAndComboboxes(this);
                Logger.Info("Защита от захвата применена к окну настроек горячих клавиш");
            };

            Loaded += (_, _) =>
            {
                // Deferred to Loaded so that the named borders and their visual descendants exist
                // when ApplyTheme searches for them.
                ApplyTheme();
            };

            if (Application.Current != null)
            {
                // Only the "default" theme depends on the system variant, but the whole theme is
                // reapplied either way.
                Application.Current.ActualThemeVariantChanged += (_, _) => ApplyTheme();
            }

            // The config callback goes through UiSafe.DoAsync rather than calling ApplyTheme
            // directly, because ApplyTheme touches controls.
            ConfigManager.Changed += (_) => UiSafe.DoAsync(ApplyTheme);
        }

        private void ApplyTheme()
        {
            var config = ConfigManager.GetCached();
            // A missing config or theme falls back to "light"; lower-casing makes "Dark" and
            // "dark" match.
            string theme = config?.Theme?.ToLowerInvariant() ?? "light";
            if (theme == "default")
            {
                // "default" follows the application's actual variant, so Dark gives "dark" and
                // anything else gives "light".
                theme = Application.Current?.ActualThemeVariant == ThemeVariant.Dark ? "dark" : "light";
            }

            var colors = ThemeSettingsService.GetColors(theme);

            var rootBorder = this.FindControl<Border>("RootBorder");
            if (rootBorder != null)
            {
                rootBorder.Background = new SolidColorBrush(Color.Parse(colors.WindowBackground));
                rootBorder.BorderBrush = new SolidColorBrush(Color.Parse(colors.BorderColor));
            }

            var titleBar = this.FindControl<Border>("TitleBar");
            if (titleBar != null)
            {
                titleBar.Background = new SolidColorBrush(Color.Parse(colors.TitleBarBackground));
                titleBar.BorderBrush = new SolidColorBrush(Color.Parse(colors.BorderColor));
                
                var titleText = titleBar.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault();
                if (titleText != null)
                {
                    titleText.Foreground = new SolidColorBrush(Color.Parse(colors.TextForeground));
                }
            }

            var bodyBorder = this.FindControl<Border>("ContentBorder");
            if (bodyBorder != null)
            {
                bodyBorder.Background = new SolidColorBrush(Color.Parse(colors.WindowBackground));
            }

            // Recolours every TextBlock under RootBorder; if that border is not found, the loop
            // runs over an empty sequence.
            var texts = rootBorder?.GetVisualDescendants().OfType<TextBlock>() ?? Enumerable.Empty<TextBlock>();
            foreach (var t in texts)
            {
                // Text inside a Button, or two levels under a ComboBox, keeps its own foreground.
                if (t.Parent is Button) continue;
                if (t.Parent?.Parent is ComboBox) continue;
                t.Foreground = new SolidColorBrush(Color.Parse(colors.TextForeground));
            }
        }

        private void TitleBar_OnPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            // Only a left-button press starts a window drag; other buttons are ignored.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }

        private void CloseButton_OnClick(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void SaveButton_OnClick(object? sender, RoutedEventArgs e)
        {
            if (_viewModel != null)
            {
                try
                {
                    // The window closes only after the save completes; if it throws, the error is
                    // logged and the window stays open with the edits.
                    await _viewModel.SaveAsync();
                    Close();
                }
                catch (Exception ex)
                {
                    Logger.Error("Ошибка сохранения горячих клавиш", ex);
                }
            }
        }

        private void ClearButton_OnClick(object? sender, RoutedEventArgs e)
        {
            // The selected list row wins; the focused gesture box is only the fallback when no
            // HotkeyAction is selected.
            var selectedItem = HotkeysListBox?.SelectedItem;
            if (selectedItem is HotkeyAction selectedAction)
            {
                selectedAction.Gesture = null;
                selectedAction.MouseGesture = null;
                
                // Обновляем TextBox
                var textBox = this.GetVisualDescendants()
                    .OfType<TextBox>()
                    .FirstOrDefault(tb => tb.Name == "GestureTextBox" && tb.Tag == selectedAction);
                if (textBox != null)
                {
                    // The box is found by its name and by a Tag that refers to the same action, so
                    // the other rows are left alone.
                    textBox.Text = selectedAction.DisplayGesture;
                }
            }
            else
            {
                // Если ничего не выбрано, очищаем комбинацию у TextBox в фокусе
                var focusedTextBox = this.GetVisualDescendants()
                    .OfType<TextBox>()
                    .FirstOrDefault(tb => tb.Name == "GestureTextBox" && tb.IsFocused);
                if (focusedTextBox?.Tag is HotkeyAction action)
                {
                    action.Gesture = null;
                    action.MouseGesture = null;
                    focusedTextBox.Text = action.DisplayGesture;
                }
            }
        }

        private void GestureTextBox_OnGotFocus(object? sender, GotFocusEventArgs e)
        {
            if (sender is TextBox textBox && textBox.Tag is HotkeyAction action)
            {
                _editingAction = action;
                // This prompt replaces the shown gesture while capturing; resetting _currentKey
                // makes LostFocus restore the old text unless a new key is committed.
                textBox.Text = "Нажмите сочетание клавиш...";
                _currentModifiers = KeyModifiers.None;
                _currentKey = null;
                
                // Выделяем строку
                if (HotkeysListBox != null)
                {
                    // Syncs the list selection, so Clear acts on the row being edited.
                    HotkeysListBox.SelectedItem = action;
                }
            }
        }

        private void GestureTextBox_OnLostFocus(object? sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox && textBox.Tag is HotkeyAction action)
            {
                // Если фокус потеряли без ввода, восстанавливаем предыдущее значение
                if (!_currentKey.HasValue || _currentKey == Key.None)
                {
                    textBox.Text = action.DisplayGesture;
                }
                _editingAction = null;
            }
        }

        private void GestureTextBox_OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (sender is not TextBox textBox || textBox.Tag is not HotkeyAction action)
                return;

            // Escape отменяет ввод
            if (e.Key == Key.Escape)
            {
                textBox.Text = action.DisplayGesture;
                // Moving focus to the window raises LostFocus on the box, which ends the capture.
                Focus();
                e.Handled = true;
                return;
            }

            // Обновляем модификаторы
            _currentModifiers = e.KeyModifiers;
            
            // Если нажата только модификаторная клавиша, обновляем отображение
            if (IsModifierKey(e.Key))
            {
                // For example, holding Ctrl then Shift shows "Ctrl+Shift+"; nothing is saved until
                // an ordinary key arrives.
                var modifierText = ModifiersToString(_currentModifiers);
                textBox.Text = modifierText + "+";
                e.Handled = true;
                return;
            }

            // Если нажата обычная клавиша
            if (_currentModifiers == KeyModifiers.None)
            {
                // Без модификаторов - не разрешаем
                textBox.Text = "Добавьте Ctrl/Alt/Shift";
                e.Handled = true;
                return;
            }

            // Создаем комбинацию
            try
            {
                // Set before focus moves away, so LostFocus sees a key and keeps the new text.
                // Ctrl+Shift+S, for example, becomes a KeyGesture of S with Control|Shift.
                _currentKey = e.Key;
                var gesture = new KeyGesture(e.Key, _currentModifiers);
                action.Gesture = gesture;
                // A keyboard gesture replaces any mouse gesture, so an action holds at most one of
                // the two.
                action.MouseGesture = null;
                textBox.Text = action.DisplayGesture;
                Focus(); // Снимаем фокус после ввода
            }
            catch
            {
                // If building or assigning the gesture throws, this message is shown, focus stays
                // in the box, and the action keeps whatever was assigned before the exception.
                textBox.Text = "Комбинация не поддерживается";
            }

            e.Handled = true;
        }

        private void GestureTextBox_OnKeyUp(object? sender, KeyEventArgs e)
        {
            // При отпускании модификаторной клавиши обновляем отображение
            if (IsModifierKey(e.Key))
            {
                // Releasing a modifier updates the held set; reaching None returns an unassigned
                // action to the prompt.
                _currentModifiers = e.KeyModifiers;
                
                if (_currentModifiers == KeyModifiers.None)
                {
                    // Все модификаторы отпущены
                    if (sender is TextBox textBox)
                    {
                        // The action is read from DataContext here, while the other handlers read
                        // it from Tag.
                        var action = textBox.DataContext as HotkeyAction;
                        if (action != null && action.Gesture == null && action.MouseGesture == null)
                        {
                            textBox.Text = "Нажмите сочетание клавиш...";
                        }
                    }
                }
            }
        }

        private static bool IsModifierKey(Key key)
        {
            // Only left and right Ctrl, Alt and Shift count as modifier keys here.
            return key == Key.LeftCtrl || key == Key.RightCtrl ||
                   key == Key.LeftAlt || key == Key.RightAlt ||
                   key == Key.LeftShift || key == Key.RightShift;
        }

        private static string ModifiersToString(KeyModifiers modifiers)
        {
            // The order is fixed as Ctrl, Alt, Shift: Shift|Control gives "Ctrl+Shift". None gives
            // an empty string, which KeyDown shows as "+".
            var parts = new List<string>();
            if (modifiers.HasFlag(KeyModifiers.Control)) parts.Add("Ctrl");
            if (modifiers.HasFlag(KeyModifiers.Alt)) parts.Add("Alt");
            if (modifiers.HasFlag(KeyModifiers.Shift)) parts.Add("Shift");
            return string.Join("+", parts);
        }
    }
}
