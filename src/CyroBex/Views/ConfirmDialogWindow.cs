/*
 * Asks the user a yes/no question and returns the answer as a task. Callers set the text with
 * SetMessage and then await ShowDialogAsync. The Yes and No handlers store Result and close the
 * window, and closing completes the task with that stored value.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CyroBex.Utils;

namespace CyroBex.Views;

public partial class ConfirmDialogWindow : Window
{
        /// <summary>
        /// A new completion source is created on each ShowDialogAsync call, and its task resolves
        /// once the window closes.
        /// </summary>
        private System.Threading.Tasks.TaskCompletionSource<bool>? _tcs;
        /// <summary>
        /// Starts false and only Yes sets it true, so closing the window any other way reports
        /// false.
        /// </summary>
        public bool Result { get; private set; }

    public ConfirmDialogWindow()
    {
        InitializeComponent();
        
        // Устанавливаем начальную позицию за пределами экрана для предотвращения мерцания
        Position = new Avalonia.PixelPoint(-10000, -10000);
        
        // Применяем защиту от захвата экрана при открытии окна
        Opened += (_, _) =>
        {
            WindowCaptureProtectionHelper.ApplyProtectionForWindowAndComboboxes(this);
            Logger.Info("Защита от захвата применена к окну подтверждения и комбобоксам");
        };
    }

        public void SetMessage(string message)
        {
            if (MessageTextBlock != null)
            {
                MessageTextBlock.Text = message;
            }
        }

        public System.Threading.Tasks.Task<bool> ShowDialogAsync(Window? owner)
        {
            _tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
            
            if (owner != null)
            {
                // Модальное окно с родителем
                _ = ShowDialog(owner).ContinueWith(_ =>
                {
                    _tcs.SetResult(Result);
                });
            }
            else
            {
                // Немодальное окно без родителя
                Show();
                // Without an owner, Show returns at once, so the result is taken when the Closed
                // event fires.
                Closed += (_, _) =>
                {
                    _tcs.SetResult(Result);
                };
            }
            
            return _tcs.Task;
        }

        private void YesButton_OnClick(object? sender, RoutedEventArgs e)
        {
            Result = true;
            Close();
        }

        private void NoButton_OnClick(object? sender, RoutedEventArgs e)
        {
            Result = false;
            Close();
        }
}
