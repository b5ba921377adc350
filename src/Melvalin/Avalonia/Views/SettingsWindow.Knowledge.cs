/*
 * Handles the knowledge-file upload status, knowledge file deletion, and several settings panels
 * and account actions in the settings window. Uploads are blocked while
 * `_knowledgeUploadInProgress` is set or while the server reports IN_PROGRESS. While that flag is
 * set, a five-second `DispatcherTimer` calls `CheckKnowledgeStatusAsync`, which clears the flag
 * and stops the timer once the server reports FINISHED, ERROR or NOT_FOUND. The two main-form
 * visibility checkboxes share `_syncingMainFormVisibilityCheckBoxes`, so their handlers ignore
 * changes made by code. The screenshot-directory selector keeps its chosen path in a captured
 * local, and a registered callback writes that path to the config.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Rest;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Threading;
using ChatWindow.Localization;
using MelvalinLog = Melvalin.Avalonia.Services.LogHelper;
using MelvalinLogSanitizer = Melvalin.Avalonia.Services.LogSanitizer;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow
{
    /// <summary>
    /// Checks the local flag before calling the server, so no status request is made when an upload
    /// is already known to be running. Example: the flag is false and the server returns Success
    /// true with Status "in_progress". The status matches case-insensitively, the flag becomes
    /// true, the button state is refreshed and the method returns false.
    /// </summary>
    private async Task<bool> CanUploadKnowledgeFileAsync()
    {
        if (_knowledgeUploadInProgress)
        {
            SetKnowledgeStatus(Tr("knowledge_upload_in_progress_block"), Brushes.DarkRed);
            await ShowMessageAsync(Tr("knowledge_upload_in_progress_block_title"), Tr("knowledge_upload_in_progress_block_details"));
            return false;
        }

        // A null response, or a Success other than true, falls through to return true, so a failed
        // status request does not block the upload.
        var status = await _knowledgeApiService.GetStatusAsync(AppState.UserId);
        if (status?.Success == true && string.Equals(status.Status, "IN_PROGRESS", StringComparison.OrdinalIgnoreCase))
        {
            _knowledgeUploadInProgress = true;
            SetKnowledgeStatus(Tr("knowledge_upload_in_progress_block"), Brushes.DarkRed);
            UpdateKnowledgeUploadButtonState();
            await ShowMessageAsync(Tr("knowledge_upload_in_progress_block_title"), Tr("knowledge_upload_in_progress_block_details"));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Stops any existing timer first, so repeated starts never leave two timers firing into the
    /// same handler.
    /// </summary>
    private void StartKnowledgeStatusTimer()
    {
        StopKnowledgeStatusTimer();
        _knowledgeStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _knowledgeStatusTimer.Tick += KnowledgeStatusTimerOnTick;
        _knowledgeStatusTimer.Start();
    }

    /// <summary>
    /// Unsubscribes before dropping the reference, so the old timer no longer calls the handler.
    /// Calling this when no timer exists does nothing.
    /// </summary>
    private void StopKnowledgeStatusTimer()
    {
        if (_knowledgeStatusTimer is null)
            return;

        _knowledgeStatusTimer.Stop();
        _knowledgeStatusTimer.Tick -= KnowledgeStatusTimerOnTick;
        _knowledgeStatusTimer = null;
    }

    /// <summary>
    /// If the flag was cleared by another path, the tick stops the timer itself instead of polling.
    /// All the work of `CheckKnowledgeStatusAsync` is inside its own try, so its exceptions do not
    /// escape this async void handler.
    /// </summary>
    private async void KnowledgeStatusTimerOnTick(object? sender, EventArgs e)
    {
        if (!_knowledgeUploadInProgress)
        {
            StopKnowledgeStatusTimer();
            return;
        }

        await CheckKnowledgeStatusAsync();
    }

    /// <summary>
    /// Maps the server status to UI state. FINISHED, ERROR and NOT_FOUND end polling: the timer
    /// stops, the flag clears and the button is refreshed. IN_PROGRESS only updates the text. Any
    /// other status changes nothing, so the next tick asks again.
    /// </summary>
    private async Task CheckKnowledgeStatusAsync()
    {
        if (!_knowledgeUploadInProgress)
        {
            MelvalinLog.Log("Knowledge status check skipped: upload is not in progress");
            return;
        }

        try
        {
            MelvalinLog.Log("Checking knowledge upload status...");
            var statusResponse = await _knowledgeApiService.GetStatusAsync(AppState.UserId);
            // A null or unsuccessful response is logged and ignored, and the flag and timer are
            // kept so polling continues on the next tick.
            if (statusResponse?.Success != true)
            {
                MelvalinLog.Log("Unexpected knowledge status response");
                return;
            }

            MelvalinLog.Log($"Knowledge status: {statusResponse.Status}, data size: {statusResponse.DataSizeBytes} bytes");

            if (string.Equals(statusResponse.Status, "FINISHED", StringComparison.OrdinalIgnoreCase))
            {
                // The timer is stopped and the flag cleared before the file list reload is
                // awaited, so no tick can start another status check during that await.
                StopKnowledgeStatusTimer();
                _knowledgeUploadInProgress = false;
                // An empty message clears the status line once processing has finished.
                SetKnowledgeStatus(string.Empty, Brushes.Green);
                UpdateKnowledgeUploadButtonState();
                await LoadKnowledgeFilesAsync();
                MelvalinLog.Log("Knowledge file processing finished successfully");
                return;
            }

            if (string.Equals(statusResponse.Status, "IN_PROGRESS", StringComparison.OrdinalIgnoreCase))
            {
                SetKnowledgeStatus(Tr("knowledge_processing_long"), Brushes.Green);
                return;
            }

            if (string.Equals(statusResponse.Status, "ERROR", StringComparison.OrdinalIgnoreCase))
            {
                StopKnowledgeStatusTimer();
                _knowledgeUploadInProgress = false;
                SetKnowledgeStatus(Tr("knowledge_processing_error"), Brushes.DarkRed);
                UpdateKnowledgeUploadButtonState();
                MelvalinLog.Log("Knowledge file processing finished with error");
                return;
            }

            if (string.Equals(statusResponse.Status, "NOT_FOUND", StringComparison.OrdinalIgnoreCase))
            {
                StopKnowledgeStatusTimer();
                _knowledgeUploadInProgress = false;
                SetKnowledgeStatus(Tr("knowledge_no_data"), Brushes.Green);
                UpdateKnowledgeUploadButtonState();
                MelvalinLog.Log("Knowledge processing status not found on server");
            }
        }
        catch (TaskCanceledException)
        {
            MelvalinLog.Log("Timeout while getting knowledge status");
        }
        catch (Exception ex)
        {
            MelvalinLog.Log("Error getting knowledge status: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Nothing is sent unless the user confirms. On failure the status line shows a message derived
    /// from the response; on success the file list is reloaded so the deleted file disappears.
    /// </summary>
    private async Task DeleteKnowledgeFileAsync(long fileId)
    {
        var confirmed = await ShowConfirmAsync(Tr("knowledge_delete_confirm_title"), Tr("knowledge_delete_confirm_message"), true);
        if (!confirmed)
            return;

        var response = await _knowledgeApiService.DeleteFileAsync(AppState.UserId, fileId);
        if (response?.Success != true)
        {
            SetKnowledgeStatus(GetKnowledgeDeleteErrorMessage(response), Brushes.DarkRed);
            return;
        }

        SetKnowledgeStatus(T("Файл успешно удален"), Brushes.Green);
        await LoadKnowledgeFilesAsync();
    }

    /// <summary>
    /// Picks the error text by response shape, in order: an exception response first, then one
    /// carrying an HTTP status code, then a generic fallback. A null response reaches the last
    /// branch and gets the unknown-error text.
    /// </summary>
    private string GetKnowledgeDeleteErrorMessage(KnowledgeDeleteResponse? response)
    {
        if (response?.IsException == true)
            return T("Ошибка при удалении файла: ") + response.Error;

        if (response?.StatusCode is not null)
        {
            var statusError = Tf("knowledge_server_error_status", response.StatusCode.Value);
            var serverError = response.Error.Or(statusError) ?? statusError;
            return Tf("knowledge_error_with_message", serverError);
        }

        return T("Ошибка при удалении: ") + (response?.Error.Or(T("Неизвестная ошибка")) ?? T("Неизвестная ошибка"));
    }

    /// <summary>
    /// The field is rechecked inside the delegate, so calls made while `_knowledgeStatusText` is
    /// null do nothing.
    /// </summary>
    private void SetKnowledgeStatus(string message, IBrush foreground)
    {
        UiSafe.Do(_knowledgeStatusText, () =>
        {
            if (_knowledgeStatusText is null)
                return;

            _knowledgeStatusText.Text = message;
            _knowledgeStatusText.Foreground = foreground;
        });
    }

    /// <summary>
    /// Uses binary megabytes with two decimals. Example: 1,572,864 bytes / 1,048,576 = 1.5, giving
    /// "1.50". The decimal separator follows the current culture.
    /// </summary>
    private static string FormatMegabytes(long bytes)
        => (bytes / (1024.0 * 1024.0)).ToString("F2");

    /// <summary>
    /// Parses the translated filter as alternating label and pattern entries split by '|', with
    /// patterns split by ';'. Example: "Text|*.txt;*.md|PDF|*.pdf" gives two types. A trailing
    /// label with no patterns is dropped by the i + 1 &lt; Length test. If no pair parses, the
    /// fixed documents filter is returned.
    /// </summary>
    private static IReadOnlyList<FilePickerFileType> BuildFileTypes(string filterKey)
    {
        var tokens = TranslationManager.GetTranslation(filterKey)
            .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var types = new List<FilePickerFileType>();
        for (var i = 0; i + 1 < tokens.Length; i += 2)
        {
            var patterns = tokens[i + 1]
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            types.Add(new FilePickerFileType(TranslationManager.TranslateUiText(tokens[i]))
            {
                Patterns = patterns
            });
        }

        return types.Count > 0
            ? types
            : [new FilePickerFileType("Documents") { Patterns = ["*.pdf", "*.doc", "*.docx", "*.rtf", "*.txt"] }];
    }

    /// <summary>
    /// Keeps the question input line visible while the answer model selector is enabled. Only an
    /// explicit uncheck (false) is handled. That uncheck is reverted at once and a message is
    /// shown.
    /// </summary>
    private void ConfigureQuestionInputLineCheckBox(CheckBox checkBox)
    {
        _showQuestionInputLineCheckBox = checkBox;
        checkBox.IsCheckedChanged += async (_, _) =>
        {
            // The sync flag makes the handler ignore the re-check done by
            // `SetQuestionInputLineChecked`, which would otherwise re-enter this handler.
            if (_syncingMainFormVisibilityCheckBoxes || checkBox.IsChecked != false)
                return;
            if (!MainFormVisibilityPolicy.IsAnswerModelSelectorEnabled(_config))
                return;

            SetQuestionInputLineChecked();
            // Prevents a second dialog from opening if the box is unchecked again while the first
            // message is still showing.
            if (_questionInputRequiredMessageShowing)
                return;

            _questionInputRequiredMessageShowing = true;
            try
            {
                await ShowMessageAsync(
                    T("Строка ввода"),
                    T("Строку ввода нельзя скрыть, пока включён выбор модели на главной форме."));
            }
            finally
            {
                // Reset in finally, so a failing dialog cannot leave further messages suppressed.
                _questionInputRequiredMessageShowing = false;
            }
        };
    }

    /// <summary>
    /// Saves the selector setting immediately. Turning the selector on also forces the question
    /// input line on, keeping the dependency enforced from both checkboxes.
    /// </summary>
    private void ConfigureAnswerModelSelectorCheckBox(CheckBox checkBox)
    {
        checkBox.IsCheckedChanged += (_, _) =>
        {
            if (_syncingMainFormVisibilityCheckBoxes)
                return;
            var isChecked = checkBox.IsChecked == true;
            _config.SetBool("ShowAnswerModelSelectorOnMainForm", isChecked);
            if (isChecked)
                SetQuestionInputLineChecked();
        };
    }

    /// <summary>
    /// The config value is written even when the box is already checked, so the saved setting is
    /// true in every case.
    /// </summary>
    private void SetQuestionInputLineChecked()
    {
        _config.SetBool("ShowQuestionInputLine", true);
        if (_showQuestionInputLineCheckBox?.IsChecked == true)
            return;

        // The sync flag is raised around the programmatic check so the checkbox handlers return
        // early. It is cleared in finally even if the update throws.
        _syncingMainFormVisibilityCheckBoxes = true;
        try
        {
            if (_showQuestionInputLineCheckBox is not null)
                UiSafe.Do(_showQuestionInputLineCheckBox, () => _showQuestionInputLineCheckBox.IsChecked = true);
        }
        finally
        {
            _syncingMainFormVisibilityCheckBoxes = false;
        }
    }

    /// <summary>
    /// Builds a history section with a single button that opens the session history window.
    /// </summary>
    private Control BuildSessionsPanel()
    {
        var panel = Section("История");
        var historyButton = new Button { Content = T("Открыть историю"), Width = 160, Height = 26, HorizontalAlignment = HorizontalAlignment.Left };
        historyButton.Click += async (_, _) => await OpenSessionHistoryAsync();
        panel.Children.Add(Frame(SectionTitle("История", 14), historyButton));
        return panel;
    }

    /// <summary>
    /// On failure the field shows the `balance_load_error` translation instead of staying empty,
    /// and the exception is logged.
    /// </summary>
    private async Task LoadUiUserIdAsync()
    {
        try
        {
            MelvalinLog.Log("[Settings] Loading UI user id. userId=" + MelvalinLogSanitizer.ShortId(AppState.UserId));
            var uiUserId = await new Melvalin.Avalonia.Rest.UserService().GetUiUserIdAsync(AppState.UserId);
            UiSafe.Do(UiUserIdTextBox, () => UiUserIdTextBox.Text = uiUserId);
            MelvalinLog.Log("[Settings] UI user id loaded");
        }
        catch (Exception ex)
        {
            MelvalinLog.Log("[Settings] UI user id load failed: " + ex.Message, ex);
            UiSafe.Do(UiUserIdTextBox, () => UiUserIdTextBox.Text = Tr("balance_load_error"));
        }
    }

    /// <summary>
    /// Any failure opening the window is logged and shown to the user with the exception message,
    /// rather than propagating out of the click handler.
    /// </summary>
    private async Task OpenSessionHistoryAsync()
    {
        try
        {
            MelvalinLog.Log("[UserAction] Open native session history clicked");
            await SessionHistoryWindowService.OpenAsync(this, ResolveMainWindow(), theme: _config.GetString("Theme", "Light"));
        }
        catch (Exception ex)
        {
            MelvalinLog.Log("[SessionHistory] Open session history failed: " + ex.Message, ex);
            await ShowMessageAsync(Tr("nav_sessions"), T("Не удалось открыть историю: ") + ex.Message);
        }
    }

    /// <summary>
    /// Stops early with a message when no session files exist. Otherwise it uploads the files,
    /// obtains a link, parks the external page windows and opens the link.
    /// </summary>
    private async Task SendSessionHistoryAsync()
    {
        try
        {
            MelvalinLog.Log("[UserAction] Send session history clicked");
            var files = SessionShareService.FindSessionFiles().ToList();
            if (files.Count == 0)
            {
                MelvalinLog.Log("[SessionShare] Session history files were not found");
                await ShowMessageAsync(Tr("nav_sessions"), Tr("error_history_files_not_found"));
                return;
            }

            MelvalinLog.Log("[SessionShare] Sending session history files. count=" + files.Count);
            var link = await new SessionShareService().SendAndBuildUrlAsync(files);
            ParkExternalPageWindows(ResolveMainWindow());
            SessionShareService.OpenUrl(link);
            MelvalinLog.Log("[SessionShare] Session history sent");
        }
        catch (Exception ex)
        {
            // Restore runs for every exception, including those thrown before
            // `ParkExternalPageWindows` was reached.
            RestoreExternalPageWindows();
            MelvalinLog.Log("[SessionShare] Send session history failed: " + ex.Message, ex);
            await ShowMessageAsync(Tr("nav_sessions"), T("Не удалось отправить историю: ") + ex.Message);
        }
    }

    /// <summary>
    /// Builds the account URL first and parks windows only after it succeeds. The catch restores
    /// them for any failure.
    /// </summary>
    private async Task OpenPersonalAccountAsync()
    {
        try
        {
            MelvalinLog.Log("[UserAction] Personal account clicked");
            var url = await PersonalAccountLinkService.BuildOpenUrlAsync();
            ParkExternalPageWindows(ResolveMainWindow());
            PersonalAccountLinkService.OpenUrl(url);
        }
        catch (Exception ex)
        {
            RestoreExternalPageWindows();
            MelvalinLog.Log("[PersonalAccount] Open failed: " + ex.Message, ex);
            // `InvalidOperationException` messages are shown as they are; other exceptions get the
            // generic prefix.
            var message = ex is InvalidOperationException
                ? ex.Message
                : T("Не удалось открыть личный кабинет: ") + ex.Message;
            await ShowMessageAsync(Tr("nav_personal_account"), T(message));
        }
    }

    /// <summary>
    /// The logout telemetry is awaited while `AppState.UserId` is still set. After that, the stored
    /// and in-memory user data are cleared, this window closes with a false result, and then the
    /// app shuts down under a classic desktop lifetime or, otherwise, the owner window is closed.
    /// </summary>
    private async Task LogoutAsync()
    {
        MelvalinLog.Log("[UserAction] Logout clicked");
        MelvalinLog.Log("[UserAction] Logout requested. userId=" + MelvalinLogSanitizer.ShortId(AppState.UserId));
        await LoginTelemetryService.SendLogoutAsync();
        UserInfoStore.ClearUserInfo();
        AppState.UserId = string.Empty;
        AppState.Email = string.Empty;
        AppState.NickName = string.Empty;
        MelvalinLog.Log("[UserAction] Local user info cleared after logout");
        CloseWithResult(false);
        if (Application.Current?.ApplicationLifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown();
        else if (Owner is Window owner)
            owner.Close();
    }

    /// <summary>
    /// Builds the shots panel. The two template editors return their checkbox, combo, text box and
    /// counter controls through out fields of the window.
    /// </summary>
    private Control BuildShotMonitorPanel()
    {
        var panel = Section("Шоты");
        AddCheckBox(panel, "SaveScreenShots", "Сохранять скриншоты", true);
        panel.Children.Add(BuildScreenshotDirectorySelector());
        AddAlwaysUseVirtualCursorForRegionShotCheckBox(panel);
        AddCheckBox(panel, "TextChromePluginEnabled", "Включить поддержку плагина браузера для извлечения текста", false);
        panel.Children.Add(SectionTitle("Выберите монитор для шотов"));
        // Options come from `GetMonitorOptions`, where index 0 is the primary monitor.
        _shotMonitorCombo = BoundIntCombo("ShotMonitorIndex", GetMonitorOptions(), 0, 220);
        panel.Children.Add(LabeledControl("Монитор:", _shotMonitorCombo, HotkeyGestureTextBoxWidth));
        panel.Children.Add(BuildAdvancedSettingsSection(CompactFrame(
            BuildTemplateEditor("ShotTemplates", "SelectedShotTemplateIndex", "DefaultShotTemplateText", "Использовать свой шаблон (промпт) для обычных шотов", out _useShotTemplateCheckBox, out _shotTemplateCombo, out _shotTemplateTextBox, out _shotTemplateCounterText),
            Divider(),
            BuildTemplateEditor("ReviewCodeTemplateModels", "SelectedReviewCodeTemplateIndex", "DefaultReviewCodeTemplateText", "Использовать свой шаблон (промпт) для код ревью шотов", out _useReviewTemplateCheckBox, out _reviewTemplateCombo, out _reviewTemplateTextBox, out _reviewTemplateCounterText, isReview: true))));
        WrapContentInFrame(panel);
        return panel;
    }

    /// <summary>
    /// `currentDirectory` is a captured local that the picker updates, and the registered callback
    /// writes its latest value to ScreenshotDirectory. Picking a folder changes only the displayed
    /// text until that callback runs.
    /// </summary>
    private Control BuildScreenshotDirectorySelector()
    {
        var currentDirectory = ScreenshotDirectoryService.GetConfiguredDirectory(_config);
        var directoryText = new SelectableTextBlock
        {
            Text = currentDirectory,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        UiSafe.Do(directoryText, () => directoryText.Text = currentDirectory);
        var selectDirectoryButton = new Button
        {
            Content = T("Выбрать"),
            Width = 96,
            Height = 28,
            Margin = new Thickness(8, 0, 0, 0)
        };
        UiSafe.Do(selectDirectoryButton, () => selectDirectoryButton.Content = T("Выбрать"));
        selectDirectoryButton.Click += async (_, _) =>
        {
            // A null result means the picker was cancelled or the path could not be normalized.
            // The shown and saved value then stays unchanged.
            var selected = await SelectScreenshotDirectoryAsync(currentDirectory);
            if (selected is null)
            {
                return;
            }

            currentDirectory = selected;
            UiSafe.Do(directoryText, () => directoryText.Text = currentDirectory);
        };
        var directoryLabel = new TextBlock { Margin = new Thickness(0, 0, 0, 4), TextWrapping = TextWrapping.Wrap };
        UiSafe.Do(directoryLabel, () => directoryLabel.Text = Tr("Папка для сохранения скриншотов:"));
        var selector = new StackPanel { Margin = new Thickness(20, 0, 0, 10), HorizontalAlignment = HorizontalAlignment.Stretch };
        selector.Children.Add(directoryLabel);
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        Grid.SetColumn(directoryText, 0);
        Grid.SetColumn(selectDirectoryButton, 1);
        row.Children.Add(directoryText);
        row.Children.Add(selectDirectoryButton);
        selector.Children.Add(row);
        Register(() => _config.SetString("ScreenshotDirectory", currentDirectory));

        return selector;
    }

    /// <summary>
    /// A start location is suggested only for a directory that exists. Only the first selected
    /// folder is used. Its local path goes through `TryNormalizeDirectory`, and null is returned
    /// when nothing is picked or normalization fails.
    /// </summary>
    private async Task<string?> SelectScreenshotDirectoryAsync(string currentDirectory)
    {
        var suggested = Directory.Exists(currentDirectory)
            ? await StorageProvider.TryGetFolderFromPathAsync(new Uri(currentDirectory))
            : null;

        var selectedFolder = (await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = T("Выберите папку для сохранения скриншотов"),
            AllowMultiple = false,
            SuggestedStartLocation = suggested
        })).FirstOrDefault();

        return ScreenshotDirectoryService.TryNormalizeDirectory(selectedFolder?.Path.LocalPath, out var directory)
            ? directory
            : null;
    }

    private IReadOnlyList<IntOption> GetMonitorOptions()
    {
        // `Math.Max` guarantees at least the primary option even if no screens are reported.
        // Example: three screens give 0 as the primary monitor, then indexes 1 and 2 labelled with
        // numbers 2 and 3. Labels use 1-based numbers, with the trailing colon trimmed from the
        // translated "monitor" text.
        var count = Math.Max(1, Screens.All.Count);
        var options = new List<IntOption> { new(0, Tr("monitor_primary")) };
        for (var i = 1; i < count; i++)
            options.Add(new IntOption(i, $"{Tr("monitor").TrimEnd(':')} {i + 1}"));

        return options;
    }
}
