/*
 * Builds two pieces of the settings window: a modal dialog that binds hotkeys to AI models, and
 * the flow that picks and uploads a knowledge file. The hotkey dialog is built entirely in code. A
 * draft action's Id follows the model combo's selection and is shared by the hotkey text box and
 * the Add button, and model loading starts in the background before the dialog is awaited. The
 * upload flow passes a pre-check, opens the platform file picker and calls the knowledge API. On
 * success it sets the in-progress flag and starts status polling; on failure it shows an error,
 * adding a message box for HTTP 429.
 */
using Avalonia;
using Avalonia.Controls.Shapes;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.Interactivity;
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using System.ComponentModel;
using Microsoft.Win32;

namespace Melvalin.Avalonia.Views
{
    public partial class SettingsWindow : ProtectedWindow
    {
        /// <summary>
        /// Builds the dialog, shows it modally over this window and returns once it closes; the
        /// dialog's bool result is not used.
        /// </summary>
        private async Task ShowAiModelHotkeyDialogAsync()
        {
            var palette = ApplicationThemeService.GetPalette(_config.GetString("Theme", "Light"));
            var actions = GetHotkeyActions();
            // The configured model and effort are used only to preselect the combo entry; effort
            // defaults to an empty string when unset.
            var configuredModelAs = _config.GetString("AiModel", "CHAT_GPT_AUTO");
            var configuredModelEffort = _config.GetString("AiModelEffort", string.Empty);
            var modelCombo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Left };
            modelCombo.Classes.Add("ai-model-combo");
            AiModelComboBoxPresentation.Configure(modelCombo);
            ScreenCaptureProtection.ProtectComboBoxFromCapture(modelCombo);
            // The combo must be filled before the draft action is created, because the draft's
            // initial Id is read from the current selection.
            UpdateAiModelHotkeyModelCombo(modelCombo, actions, configuredModelAs, configuredModelEffort);

            // The draft is the one action object edited by the hotkey box and saved by Add; only
            // its Id changes later, while category and display name are fixed.
            var draftAction = new HotkeyActionConfig
            {
                Id = GetSelectedAiModelHotkeyActionId(modelCombo),
                Category = "Модели ИИ",
                DisplayName = "Горячая клавиша модели ИИ"
            };
            var statusText = new TextBlock
            {
                MinHeight = 20,
                FontWeight = FontWeight.Bold,
                Margin = new Thickness(0, 0, 0, 8),
                TextWrapping = TextWrapping.Wrap
            };
            // The selected-model Id is passed as a delegate rather than a value, so the text box
            // reads the selection current at the moment a key is captured.
            var hotkeyTextBox = CreateAiModelHotkeyTextBox(draftAction, actions,
                () => GetSelectedAiModelHotkeyActionId(modelCombo), statusText);
            hotkeyTextBox.Margin = new Thickness(10, 0, 0, 0);
            // Keeps the draft's Id in step with the combo; without this, Add would store the
            // hotkey under the model selected when the dialog opened.
            modelCombo.SelectionChanged += (_, _) =>
            {
                draftAction.Id = GetSelectedAiModelHotkeyActionId(modelCombo);
            };

            var addButton = new Button { Width = 90, Height = 28, Margin = new Thickness(10, 0, 0, 0) };
            UiSafe.Do(addButton, () => addButton.Content = "Добавить");

            var assignedRows = Vertical();
            // Fills the list of existing bindings once up front; Add receives the same panel, so
            // it can refresh the list after saving.
            RefreshAiModelHotkeyRows(assignedRows, actions, modelCombo, statusText);
            addButton.Click += (_, _) => AddOrUpdateAiModelHotkey(modelCombo, draftAction, hotkeyTextBox, actions, assignedRows, statusText);

            // Layout: the "Model" label sits alone in row 0, and the combo, hotkey box and Add
            // button share row 1 in columns 0 to 2.
            var topGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto"),
                Margin = new Thickness(0, 0, 0, 12)
            };
            var modelLabel = new TextBlock { FontWeight = FontWeight.Bold, Margin = new Thickness(0, 0, 0, 4) };
            UiSafe.Do(modelLabel, () => modelLabel.Text = "Модель");
            topGrid.Children.Add(modelLabel);
            Grid.SetRow(modelCombo, 1);
            topGrid.Children.Add(modelCombo);
            Grid.SetColumn(hotkeyTextBox, 1);
            Grid.SetRow(hotkeyTextBox, 1);
            topGrid.Children.Add(hotkeyTextBox);
            Grid.SetColumn(addButton, 2);
            Grid.SetRow(addButton, 1);
            topGrid.Children.Add(addButton);

            var listTitle = new TextBlock { FontWeight = FontWeight.Bold, Margin = new Thickness(0, 0, 0, 8) };
            UiSafe.Do(listTitle, () => listTitle.Text = "Назначенные горячие клавиши");

            var closeButton = new Button
            {
                Width = 100,
                Height = 30,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };
            UiSafe.Do(closeButton, () => closeButton.Content = "Закрыть");

            // Rows hold the top grid, status text, list title, the scrollable list that takes all
            // remaining height (*), and the Close button.
            var content = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto"),
                Margin = new Thickness(16)
            };
            content.Children.Add(topGrid);
            Grid.SetRow(statusText, 1);
            content.Children.Add(statusText);
            Grid.SetRow(listTitle, 2);
            content.Children.Add(listTitle);
            var scrollViewer = new ScrollViewer { Content = assignedRows, VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
            Grid.SetRow(scrollViewer, 3);
            content.Children.Add(scrollViewer);
            Grid.SetRow(closeButton, 4);
            content.Children.Add(closeButton);

            // Icon-only cross button for the custom title bar, with transparent background and no
            // border; the icon ignores hit tests so clicks reach the button.
            var closeDialogButton = new Button
            {
                Width = 36,
                Height = 28,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Content = new global::Avalonia.Controls.Shapes.Path
                {
                    Data = Geometry.Parse(CrossIconPathData),
                    Width = 13,
                    Height = 13,
                    Stretch = Stretch.Uniform,
                    Fill = ApplicationThemeService.CreateBrush(palette.MutedForeground, "#000000"),
                    IsHitTestVisible = false
                }
            };

            var titleText = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = ApplicationThemeService.CreateBrush(palette.Foreground, "#000000"),
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            UiSafe.Do(titleText, () => titleText.Text = "Горячие клавиши для ИИ моделей");

            // The window has no system decorations, so this 28-pixel bar supplies the title and
            // the cross, and acts as the drag handle.
            var titleBar = new Grid
            {
                Height = 28,
                Background = ApplicationThemeService.CreateBrush(palette.HeaderBackground, "#000000"),
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            titleBar.Children.Add(titleText);
            Grid.SetColumn(closeDialogButton, 1);
            titleBar.Children.Add(closeDialogButton);

            var rootGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("28,*")
            };
            rootGrid.Children.Add(titleBar);
            Grid.SetRow(content, 1);
            rootGrid.Children.Add(content);

            // Topmost is copied from the settings window so the dialog cannot end up behind a
            // topmost owner.
            var window = new ProtectedWindow
            {
                Width = 620,
                Height = 440,
                MinWidth = 560,
                MinHeight = 360,
                ShowInTaskbar = false,
                Topmost = Topmost,
                WindowDecorations = WindowDecorations.None,
                Background = ApplicationThemeService.CreateBrush(palette.WindowBackground, "#000000"),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new Border
                {
                    BorderBrush = ApplicationThemeService.CreateBrush(ApplicationThemeService.GetConfiguredBorderColor(_config, palette), "#000000"),
                    BorderThickness = new Thickness(1),
                    Background = ApplicationThemeService.CreateBrush(palette.WindowBackground, "#000000"),
                    Child = rootGrid
                }
            };
            UiSafe.Do(window, () => window.Title = "Горячие клавиши для ИИ моделей");

            // Close returns true, while the cross and Escape return false.
            closeButton.Click += (_, _) => window.Close(true);
            closeDialogButton.Click += (_, _) => window.Close(false);
            window.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    window.Close(false);
                    e.Handled = true;
                }
            };
            // Dragging starts only on a left press that did not begin on a Button or TextBox, so
            // clicking the cross closes the window instead of moving it.
            titleBar.PointerPressed += (_, e) =>
            {
                if (e.GetCurrentPoint(window).Properties.IsLeftButtonPressed && e.Source is not Button && e.Source is not TextBox)
                {
                    window.BeginMoveDrag(e);
                }
            };
            // Activating and focusing the hotkey box on open lets the first key press be captured
            // without an extra click.
            window.Opened += (_, _) =>
            {
                window.Activate();
                hotkeyTextBox.Focus(NavigationMethod.Unspecified);
            };
            // The model list loads without being awaited, so the dialog appears immediately while
            // the combo is filled from the service.
            SafeTask.FireAndForget(() => LoadAiModelsForHotkeyDialogAsync(modelCombo, actions), "SettingsWindow.LoadAiModelsForHotkeyDialogAsync");

            // Suspends here until the dialog is closed by any of the three paths.
            await OwnedDialogHelper.ShowDialogAsync<bool?>(window, this);
        }

        /// <summary>
        /// Lets the user pick one knowledge file and uploads it for the current user, reporting
        /// progress and errors through the knowledge status text.
        /// </summary>
        private async Task ChooseKnowledgeFileAsync()
        {
            // When the pre-check fails, the method stops before any picker is shown.
            if (!await CanUploadKnowledgeFileAsync())
            {
                return;
            }
            // The storage provider comes from the TopLevel, which is null while this control is
            // not attached to a window; nothing happens in that case.
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null)
            {
                return;
            }

            var provider = topLevel.StorageProvider;
            var options = new FilePickerOpenOptions
            {
                Title = Tr("knowledge_upload_group"),
                AllowMultiple = false,
                FileTypeFilter = BuildFileTypes("knowledge_file_filter")
            };

            var files = await provider.OpenFilePickerAsync(options);
            // A cancelled picker returns no files, which leaves the path null and ends the method
            // silently.
            var path = files.FirstOrDefault()?.Path.LocalPath;
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            // The file can disappear between picking and uploading, so it is checked before
            // anything is sent.
            if (!File.Exists(path))
            {
                SetKnowledgeStatus(Tr("knowledge_file_not_selected"), Brushes.DarkRed);
                return;
            }

            SetKnowledgeStatus(Tr("knowledge_uploading"), Brushes.Green);
            // The button is disabled for the duration of the request so that a second upload
            // cannot start; UpdateKnowledgeUploadButtonState decides its state afterwards in both
            // branches.
            UiSafe.Do(_knowledgeUploadButton, () =>
            {
                if (_knowledgeUploadButton != null)
                {
                    _knowledgeUploadButton.IsEnabled = false;
                }
            });
            var response = await _knowledgeApiService.UploadAsync(AppState.UserId, path);
            // A null response counts as a failure, as does a response without Success.
            if (response?.Success == true)
            {
                SetKnowledgeStatus(Tr("knowledge_uploading"), Brushes.Green);
                // The flag is set before the button update so the button reflects the upload still
                // running on the server, and the timer then polls until processing finishes.
                _knowledgeUploadInProgress = true;
                UpdateKnowledgeUploadButtonState();
                StartKnowledgeStatusTimer();
                // The immediate status check is discarded rather than awaited, so it runs
                // alongside the file-list reload.
                _ = CheckKnowledgeStatusAsync();
                await LoadKnowledgeFilesAsync();
                await CheckKnowledgeRemainingRequestsAsync();
            }
            else
            {
                _knowledgeUploadInProgress = false;
                var errorMessage = GetKnowledgeUploadErrorMessage(response);
                // The wording distinguishes a client-side exception from an error returned by the
                // server, and both carry the same extracted message.
                var status = response?.IsException == true
                    ? Tf("knowledge_upload_exception", errorMessage)
                    : Tf("knowledge_error_with_message", errorMessage);

                SetKnowledgeStatus(status, Brushes.DarkRed);
                UpdateKnowledgeUploadButtonState();

                // For 429 the limit message is also shown in a message box, since the status line
                // alone may be missed.
                if (response?.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    await ShowMessageAsync(Tr("knowledge_rate_limit_title"), errorMessage);
                }

                // The remaining-request count is refreshed in both branches, because a failed
                // attempt may still have used up quota.
                await CheckKnowledgeRemainingRequestsAsync();
            }
        }
    }
}
