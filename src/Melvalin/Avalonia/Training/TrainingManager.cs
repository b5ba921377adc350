/*
 * Opens the guided training window as a dialog owned by the main window, and keeps at most one
 * such window in a static field. A second call while that window is visible brings it to the front
 * instead of opening another one.
 */
using System;
using System.Threading.Tasks;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;

namespace Melvalin.Avalonia.Training
{
    internal static class TrainingManager
    {
        private static TrainingWindow? _currentTrainingWindow;

        public static bool IsTrainingRunning => _currentTrainingWindow?.IsVisible == true;

        public static async Task RunTrainingAsync(MainWindow mainWindow)
        {
            ArgumentNullException.ThrowIfNull(mainWindow);

            var steps = TrainingSteps.GetSteps();
            if (steps.Count == 0)
                return;

            if (_currentTrainingWindow?.IsVisible == true)
            {
                _currentTrainingWindow.Activate();
                return;
            }

            var window = new TrainingWindow(steps, mainWindow);
            _currentTrainingWindow = window;

            try
            {
                await OwnedDialogHelper.ShowDialogAsync<bool?>(window, mainWindow);
            }
            finally
            {
                // The field is cleared only if it still points to this call's window.
                if (ReferenceEquals(_currentTrainingWindow, window))
                    _currentTrainingWindow = null;
            }
        }
    }
}
