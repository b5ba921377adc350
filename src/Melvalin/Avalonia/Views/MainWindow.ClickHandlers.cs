/*
 * Handles the main window's button clicks, a timer tick and focus changes, mostly by passing each
 * one to another window method so the handlers stay short. Async work runs in one of two ways.
 * Some handlers are async void and await the work directly, while the primary, knowledge and
 * translate actions go through SafeTask.FireAndForget under a label built from the window and
 * method names. Notes editing switches the editor between a read-only, unfocusable state with a
 * transparent caret and an editable, focused state, and saves the text on exit. The question-input
 * helpers clear or restore its focusability, with the restore deferred to the dispatcher.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

public partial class MainWindow : ProtectedWindow, IModalDialogCursorProtectionOwner
{
    private void MainWindow_OnPointerPressedHideProblemReportHint(object? sender, PointerPressedEventArgs e)
    {
        HideProblemReportHint();
    }

    private string GetTransparencyLabel() => UiText.Get(_currentLanguage, "transparency_label");
    private string GetPreviousAnswerHint() => UiText.Get(_currentLanguage, "main_hint_previous_answer");
    private string GetNextAnswerHint() => UiText.Get(_currentLanguage, "main_hint_next_answer");

    private void ToggleRecognizeButton_OnClick(object? sender, RoutedEventArgs e)
    {
        ToggleRecognizeMode();
    }

    private void ToggleAdvisorButton_OnClick(object? sender, RoutedEventArgs e)
    {
        ToggleAdvisorMode();
    }

    private async void TrainingButton_OnClick(object? sender, RoutedEventArgs e)
    {
        LogHelper.Log("[UserAction] Training button clicked");
        await RunTrainingFromSidebarAsync();
    }

    private async void UpdateButton_OnClick(object? sender, RoutedEventArgs e)
    {
        await UpdateButtonOnClickAsync();
    }

    /// <summary>
    /// Send and Update buttons share UpdateButtonOnClickAsync, so both run the same path.
    /// </summary>
    private async void SendButton_OnClick(object? sender, RoutedEventArgs e)
    {
        await UpdateButtonOnClickAsync();
    }

    private void HistoryPreviousButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // The argument is a page step: -1 moves one page back, while the next button passes 1.
        NavigateAnswerHistoryPage(-1);
    }

    private void HistoryNextButton_OnClick(object? sender, RoutedEventArgs e)
    {
        NavigateAnswerHistoryPage(1);
    }

    private void HistoryLatestButton_OnClick(object? sender, RoutedEventArgs e)
    {
        NavigateAnswerHistoryToLatest();
    }

    private void ClearButton_OnClick(object? sender, RoutedEventArgs e)
    {
        ClearContextAndMultiShotBuffer();
    }

    private void ChatClearButton_OnClick(object? sender, RoutedEventArgs e)
    {
        ResetChatAndMultiShotBuffer();
    }

    private void ChatScrollToBottomButton_OnClick(object? sender, RoutedEventArgs e)
    {
        LogHelper.Log("[UserAction] Scroll chat to bottom clicked");
        _chatMessageHandler?.ScrollToEnd();
    }

    private async void ToggleAudioSourceButton_OnClick(object? sender, RoutedEventArgs e)
    {
        LogHelper.Log("[UserAction] Toggle audio source clicked");
        // With no controller the click is only logged.
        if (_audioSourceToggleController != null)
        {
            await _audioSourceToggleController.HandleClickAsync();
        }
    }

    private async void MiniToggleAudioSourceButton_OnClick(object? sender, RoutedEventArgs e)
    {
        LogHelper.Log("[UserAction] Mini toggle audio source clicked");
        if (_audioSourceToggleController != null)
        {
            await _audioSourceToggleController.HandleClickAsync();
        }
    }

    private void HeaderTabSwitchButton_OnClick(object? sender, RoutedEventArgs e)
    {
        LogHelper.Log("[UserAction] Header tab switch clicked");
        SwitchToNotesTab();
    }

    private void PrimaryActionButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // The label passed here reads "MainWindow.PrimaryActionButtonOnClick".
        SafeTask.FireAndForget(PrimaryActionButtonOnClick, nameof(MainWindow) + "." + nameof(PrimaryActionButtonOnClick));
    }

    private void KnowledgeActionButton_OnClick(object? sender, RoutedEventArgs e)
    {
        SafeTask.FireAndForget(KnowledgeActionButtonOnClick, nameof(MainWindow) + "." + nameof(KnowledgeActionButtonOnClick));
    }

    private void TranslateActionButton_OnClick(object? sender, RoutedEventArgs e)
    {
        SafeTask.FireAndForget(TranslateActionButtonOnClick, nameof(MainWindow) + "." + nameof(TranslateActionButtonOnClick));
    }

    private void ClickThroughMirrorUpdateTimer_OnTick(object? sender, EventArgs e)
    {
        // Stopping the timer before updating means each start of the timer yields one bounds
        // update.
        _clickThroughMirrorUpdateTimer.Stop();
        UpdateClickThroughMirrorWindowBounds();
    }

    private void UpdateResizeButtonsVisibility()
    {
        // Resize hides when either mode is on, while restore depends only on cursor protection;
        // with protection off and phantom on, resize is hidden but restore stays visible.
        ResizeButton.IsVisible = !_mouseCursorProtectionEnabled && !_phantomWindowEnabled;
        RestoreButton.IsVisible = !_mouseCursorProtectionEnabled;
    }

    private void EnterNotesEditMode()
    {
        // Cursor protection and non-activation are lifted before the editor becomes editable and
        // focused; ExitNotesEditMode restores non-activation as its last step.
        DisableMouseCursorProtectionForNotesEditing();
        AllowMainWindowActivationForNotesEditing();
        _notesEditing = true;
        NotesEditor.IsReadOnly = false;
        NotesEditor.Focusable = true;
        // The caret takes the text colour while editing; exit sets it back to transparent.
        NotesEditor.CaretBrush = NotesEditor.Foreground;
        FocusNotesEditor();
        // A second focus attempt is queued at Input priority so it runs after the current event
        // handling finishes.
        Dispatcher.UIThread.Post(FocusNotesEditor, DispatcherPriority.Input);
    }

    private void ExitNotesEditMode()
    {
        // Saving happens only while editing or while the editor is still writable, so a second
        // exit call does not save again.
        if (_notesEditing || !NotesEditor.IsReadOnly)
        {
            NotesEditor.IsReadOnly = true;
            // Null text is stored as an empty string.
            NotesStore.Save(NotesEditor.Text ?? string.Empty);
        }

        _notesEditing = false;
        // The context-menu skip flag is cleared so it cannot carry into the next edit session.
        _skipNextNotesLostFocusForContextMenu = false;
        NotesEditor.Focusable = false;
        NotesEditor.CaretBrush = Brushes.Transparent;
        RestoreMainWindowNonActivationAfterNotes();
    }

    private void FocusQuestionInputTextBox()
    {
        QuestionInputTextBox.Focus();
        // Clamps the caret to the text range; a caret at 10 with four characters of text becomes
        // 4, and null text clamps to 0.
        QuestionInputTextBox.CaretIndex = Math.Clamp(QuestionInputTextBox.CaretIndex, 0, QuestionInputTextBox.Text?.Length ?? 0);
    }

    private void RestoreQuestionInputWithoutFocus()
    {
        // Clears focus from whatever element holds it.
        FocusManager?.Focus(null);
        var wasFocusable = QuestionInputTextBox.Focusable;
        QuestionInputTextBox.Focusable = false;
        // Focusability is restored only if the box had it before, so a box that was already
        // unfocusable stays that way.
        if (wasFocusable)
        {
            // The restore is deferred to the dispatcher at Input priority instead of being done
            // inline.
            Dispatcher.UIThread.Post(() =>
            {
                QuestionInputTextBox.Focusable = true;
            }, DispatcherPriority.Input);
        }
    }

    private void RestoreQuestionInputFocusable()
    {
        QuestionInputTextBox.Focusable = true;
    }
}
