/*
 * Builds and maintains a chat transcript shown as Border bubbles in a StackPanel inside a
 * ScrollViewer. Recognized speech, assistant answers, code, math and diagram blocks, system
 * notices and update announcements each become one bubble. Non-assistant text is also written to a
 * CommonChatHistory, and the index it returns is kept in the bubble's Tag so later updates and
 * removals reach the same entry. Assistant bubbles are grouped into answer pages, and in FROM_TOP
 * mode only the selected page is visible. Scrolling goes through ChatScrollPositionController and
 * is posted to the dispatcher to run after layout. Final recognition results can start translation
 * and answer generation through the AnswerProcessor given to SetAnswerProcessor.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Collections;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ChatWindow.Localization;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Chat
{
    internal sealed class AvaloniaChatMessageHandler
    {
        /// <summary>
        /// Padding and margin shared by text bubbles. ApplyCodeMessageContainerStyle reuses the
        /// padding so math blocks match text bubbles, while other code blocks get zero padding and
        /// a transparent background.
        /// </summary>
        private const double ChatMessageHorizontalPadding = 5;
        private const double ChatMessageVerticalPadding = 4;
        private const double ChatMessageVerticalMargin = 1;

        /// <summary>
        /// Holds user-side and other non-assistant messages. Its Add returns the index that goes
        /// into a bubble's Tag, and answer requests look questions up by that index.
        /// </summary>
        private readonly CommonChatHistory _history = new();
        /// <summary>
        /// Joins the text of the several bubbles that make up one assistant answer into one
        /// teleprompter text. It is reset when a new answer starts and whenever the answer's first
        /// bubble is rewritten.
        /// </summary>
        private readonly TeleprompterAnswerAccumulator _teleprompterAccumulator = new();
        /// <summary>
        /// One page per answer request, in the order the requests came. _selectedAnswerPageIndex
        /// indexes this list, and _activeAnswerPage is the page that newly added assistant bubbles
        /// join.
        /// </summary>
        private readonly List<AnswerPage> _answerPages = new();
        private readonly StackPanel _messagesPanel;
        private readonly ScrollViewer _scrollViewer;
        private readonly ChatScrollPositionController _scrollPositionController;

        /// <summary>
        /// Replaced as a whole by UpdateConfig. Most methods read it at call time, so a new value
        /// applies to the next bubble or scroll.
        /// </summary>
        private RuntimeConfiguration _config;
        private string _fontFamily;
        /// <summary>
        /// Speaker-side bubble still being refined by partial results. Null means the next speaker
        /// result opens a new INTERVIEWER bubble.
        /// </summary>
        private Border? _currentPartialMessage;
        /// <summary>
        /// Microphone-side bubble still being refined. Null means the next microphone result opens
        /// a new CANDIDATE bubble.
        /// </summary>
        private Border? _currentPartialMicMessage;
        /// <summary>
        /// Latest assistant bubble from BeginAnswerMessage. UpdateMessage compares against it to
        /// decide hiding and teleprompter updates.
        /// </summary>
        private Border? _currentAnswerMessage;
        /// <summary>
        /// Latest assistant code bubble, the only code bubble besides the group's first one that
        /// feeds the teleprompter.
        /// </summary>
        private Border? _currentCodeMessage;
        /// <summary>
        /// First bubble of the current answer. It serves as the scroll anchor in AUTO direction and
        /// as the point where the teleprompter text restarts. PrepareNewAnswer clears it.
        /// </summary>
        private Border? _currentAnswerGroupFirst;
        private AnswerProcessor? _answerProcessor;
        /// <summary>
        /// Last text handed to translation, compared by ShouldTranslateText. It is cleared whenever
        /// a new user-side bubble starts.
        /// </summary>
        private string? _lastTranslatedText;
        /// <summary>
        /// History index of the latest recognized question, sent to the answer processor after a
        /// speaker final. It stays -1 until a question is recorded or after Reset.
        /// </summary>
        private int _questionIndex = -1;
        /// <summary>
        /// Count of answer streams that are open, raised by BeginAnswerReception and lowered by
        /// FinishAnswerReception. While it is above zero, user-side bubbles do not pull the view to
        /// the end.
        /// </summary>
        private int _activeAnswerReceivers;
        /// <summary>
        /// User-side bubble that was placed while the view followed the end. While that bubble
        /// grows, updates keep the view at the bottom.
        /// </summary>
        private Border? _bottomFollowUserMessage;
        /// <summary>
        /// Makes earlier bubbles hide at most once per answer. It is reset when a new answer starts
        /// and by ShowAllMessages.
        /// </summary>
        private bool _previousMessagesHiddenForCurrentAnswer;
        /// <summary>
        /// Set by PrepareNewAnswer and consumed by the first teleprompter update, so only that
        /// update starts a new teleprompter text.
        /// </summary>
        private bool _teleprompterStartPending;
        private Action<string>? _recordingStatusUpdater;
        private readonly Action? _showMessageCopiedToast;
        private AnswerPage? _activeAnswerPage;
        /// <summary>
        /// Zero-based index into _answerPages of the page the user is viewing. -1 means there are
        /// no pages.
        /// </summary>
        private int _selectedAnswerPageIndex = -1;

        /// <summary>
        /// The scroll controller gets the line height and the may-resume check as delegates, so it
        /// always reads the current font size and settings instead of values frozen at
        /// construction.
        /// </summary>
        public AvaloniaChatMessageHandler(
            StackPanel messagesPanel,
            ScrollViewer scrollViewer,
            RuntimeConfiguration config,
            Action? showMessageCopiedToast = null)
        {
            _messagesPanel = messagesPanel;
            _scrollViewer = scrollViewer;
            _config = config;
            _fontFamily = NormalizeFontFamily(config.FontFamily);
            _showMessageCopiedToast = showMessageCopiedToast;
            _scrollPositionController = new ChatScrollPositionController(
                scrollViewer,
                getLineHeight: () => _config.FontSize,
                canResumeAutoScroll: CanResumeAutoScrollAtEnd);
        }

        /// <summary>
        /// One-shot request: the next final result asks for an answer with the clipboard flag set,
        /// and the flag is then cleared.
        /// </summary>
        public bool TextFromRecognizeNow { get; set; }
        /// <summary>
        /// Knowledge choice for that one-shot answer. It is passed along and set back to null with
        /// TextFromRecognizeNow.
        /// </summary>
        public bool? UseKnowledgeFromRecognizeNow { get; set; }
        /// <summary>
        /// One-shot request: the next speaker final is translated instead of answered, and the flag
        /// is then cleared.
        /// </summary>
        public bool TranslateFromRecognizeNow { get; set; }
        /// <summary>
        /// Raised whenever page count, selection or display mode may have changed, so the
        /// navigation controls can call GetAnswerPageNavigationState again.
        /// </summary>
        public event Action? AnswerPageNavigationChanged;

        /// <summary>
        /// Swaps in a new configuration and brings existing bubbles in line with it. The font
        /// family is reapplied only when the normalized name changes, ignoring case. Code themes
        /// and the navigation state are refreshed on every call.
        /// </summary>
        public void UpdateConfig(RuntimeConfiguration config)
        {
            // Captured before _config is replaced, because the change of display mode decides what
            // becomes visible.
            var previousDirection = _config.ChatDisplayDirection;
            var previousFontFamily = _fontFamily;
            _config = config;
            _fontFamily = NormalizeFontFamily(config.FontFamily);

            // Leaving FROM_TOP makes every hidden bubble visible again. Entering it shows only the
            // latest answer page, without scrolling.
            if (previousDirection == ChatDisplayDirection.FROM_TOP &&
                _config.ChatDisplayDirection != ChatDisplayDirection.FROM_TOP)
            {
                ShowAllMessages();
            }
            else if (previousDirection != ChatDisplayDirection.FROM_TOP &&
                     _config.ChatDisplayDirection == ChatDisplayDirection.FROM_TOP)
            {
                ShowLatestAnswerPage(scroll: false);
            }

            if (!string.Equals(previousFontFamily, _fontFamily, StringComparison.OrdinalIgnoreCase))
            {
                UpdateAllMessagesFontFamily(_fontFamily);
            }

            UpdateAllEmbeddedContentThemes(_config.CodeColorTheme);
            NotifyAnswerPageNavigationChanged();
        }

        /// <summary>
        /// Walks every bubble recursively through ApplyFontSizeToControl. The measure calls make
        /// the panel and the scroll extent pick up the new sizes.
        /// </summary>
        public void UpdateAllMessagesFontSize(double fontSize)
        {
            UiSafe.Do(_messagesPanel, () =>
            {
                foreach (var child in _messagesPanel.Children)
                {
                    ApplyFontSizeToControl(child, fontSize);
                }

                _messagesPanel.InvalidateMeasure();
                _scrollViewer.InvalidateMeasure();
            });
        }

        /// <summary>
        /// The normalized name is stored so that later bubbles built through
        /// GetConfiguredFontFamily use it too, not only the existing ones.
        /// </summary>
        public void UpdateAllMessagesFontFamily(string fontFamily)
        {
            _fontFamily = NormalizeFontFamily(fontFamily);

            UiSafe.Do(_messagesPanel, () =>
            {
                foreach (var child in _messagesPanel.Children)
                {
                    ApplyFontFamilyToControl(child, _fontFamily);
                }

                _messagesPanel.InvalidateMeasure();
                _scrollViewer.InvalidateMeasure();
            });
        }

        /// <summary>
        /// Only code and diagram views react to the theme. The recursive walk skips other content.
        /// </summary>
        private void UpdateAllEmbeddedContentThemes(int themeIndex)
        {
            UiSafe.Do(_messagesPanel, () =>
            {
                foreach (var child in _messagesPanel.Children)
                {
                    ApplyThemeToControl(child, themeIndex);
                }

                _messagesPanel.InvalidateMeasure();
                _scrollViewer.InvalidateMeasure();
            });
        }

        public void SetAnswerProcessor(AnswerProcessor answerProcessor)
        {
            _answerProcessor = answerProcessor;
        }

        public void SetRecordingStatusUpdater(Action<string>? recordingStatusUpdater)
        {
            _recordingStatusUpdater = recordingStatusUpdater;
        }

        /// <summary>
        /// Returns true once a visible bubble under the point has non-empty text and the copy has
        /// been started; the clipboard write finishes later. Returns false when nothing is hit or
        /// the text is empty, and the default supplied to UiSafe.Do is also false.
        /// </summary>
        public bool CopyMessageAtWindowPoint(Point windowPoint)
        {
            return UiSafe.Do(
                _messagesPanel,
                defaultValue: () => false,
                action: () =>
                {
                    var messageBorder = FindMessageAtWindowPoint(windowPoint);
                    return messageBorder != null && CopyMessageToClipboard(messageBorder);
                });
        }

        /// <summary>
        /// Creates one bubble, appends it, and then registers it for paging, bottom-following and
        /// scrolling. The history index, or -1, goes into Tag. Scrolling decisions use the at-end
        /// state read before the bubble was added.
        /// </summary>
        public Border AddMessageToChat(string text, ChatRole chatRole, bool manualRequest = false, bool addToHistory = true)
        {
            return UiSafe.Do<Border>(_messagesPanel, action: () =>
            {
                // A user-side bubble counts as new only when no partial bubble of that role is
                // open. Clearing the last translated text lets the same wording be translated
                // again in the new message.
                if (ChatRoleHelper.IsUserSide(chatRole) && IsNewUserMessage(chatRole))
                {
                    _lastTranslatedText = null;
                }

                // The first assistant bubble marks the teleprompter as in progress. Both
                // teleprompter update methods return early until this flag is set.
                if (chatRole == ChatRole.ASSISTANT && !AppState.TeleprompterInProgress)
                {
                    AppState.TeleprompterInProgress = true;
                }

                // Assistant text, and bubbles asked to stay out (such as a translation in
                // progress), are kept out of history here. Tag -1 marks the bubble so updates and
                // removal skip the history.
                var tag = -1;
                if (chatRole is not ChatRole.ASSISTANT && addToHistory)
                {
                    tag = _history.Add(text, chatRole);
                }

                var showOnLeft = ShouldPlaceLeft(chatRole);

                // MinHeight is 1.5 times the font size, for example 21 for size 14. MaxWidth is
                // the viewport width minus 32 but never below 120, so a 400-wide viewer gives 368
                // and an unmeasured one gives 120.
                var messageBorder = new Border
                {
                    Background = GetBackgroundBrush(chatRole),
                    Padding = new Thickness(ChatMessageHorizontalPadding, ChatMessageVerticalPadding, ChatMessageHorizontalPadding, ChatMessageVerticalPadding),
                    Margin = new Thickness(showOnLeft ? 0 : 50, ChatMessageVerticalMargin, 5, ChatMessageVerticalMargin),
                    CornerRadius = new CornerRadius(2),
                    Tag = tag,
                    HorizontalAlignment = showOnLeft ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                    MinHeight = _config.FontSize * 1.5,
                    MaxWidth = Math.Max(120, _scrollViewer.Bounds.Width - 32)
                };

                AttachCopyHandler(messageBorder);

                // Read before the bubble is added, so it reflects what the user was looking at.
                // Auto-scroll resumes only when the view was at the end and resuming is allowed.
                var shouldKeepAtEnd = _scrollPositionController.IsScrolledToEnd();
                if (shouldKeepAtEnd && CanResumeAutoScrollAtEnd())
                {
                    _scrollPositionController.ResumeAutoScroll(scrollToEnd: true);
                }

                messageBorder.Child = CreateTextMessageContent(text, chatRole, showOnLeft);
                _messagesPanel.Children.Add(messageBorder);
                // Registration comes after the bubble joins the panel, because in FROM_TOP it may
                // immediately hide the bubble when another page is selected.
                RegisterAnswerPageMessage(messageBorder, chatRole);
                // The same decision drives both bottom-follow tracking and the first scroll, so
                // the two stay consistent.
                var shouldAutoPositionNewMessage = ShouldAutoPositionNewMessage(chatRole, shouldKeepAtEnd);
                TrackBottomFollowUserMessage(messageBorder, chatRole, shouldAutoPositionNewMessage);
                ScrollAfterMessageAdded(messageBorder, chatRole, shouldAutoPositionNewMessage);

                return messageBorder;
            });
        }

        /// <summary>
        /// Refreshes a bubble's content and background, mirrors the text into history when Tag
        /// holds an index, then picks a scroll. A null bubble is ignored.
        /// </summary>
        public void UpdateMessage(Border message, string text, bool shot, ChatRole chatRole, bool manualRequest = false)
        {
            if (message is null)
            {
                return;
            }

            UiSafe.Do(message, action: () =>
            {
                // Both checks read state before the content changes.
                // ShouldHidePreviousForUpdatedAnswer needs the old text to see that a placeholder
                // is being replaced.
                var shouldKeepAtEnd = _scrollPositionController.IsScrolledToEnd();
                var hideForUpdatedAnswer = ShouldHidePreviousForUpdatedAnswer(message, text, chatRole);
                var keepUpdatedUserMessageAtBottom = ShouldKeepUpdatedUserMessageAtBottom(
                    message,
                    chatRole,
                    shouldKeepAtEnd);

                message.Background = GetBackgroundBrush(chatRole);
                UpdateTextMessageContent(message, text, chatRole);

                if (message.Tag is int idx && idx >= 0)
                {
                    _history.Update(idx, text);
                }

                // Hides the earlier bubbles only once per answer, so later chunks of the same
                // answer do not scroll it back to the top.
                if (hideForUpdatedAnswer)
                {
                    HidePreviousMessages(message);
                    _previousMessagesHiddenForCurrentAnswer = true;
                }

                // A growing user bubble keeps the view at the end. Otherwise assistant and
                // translation updates scroll to their anchor, unless the user has paused
                // auto-scroll.
                if (keepUpdatedUserMessageAtBottom)
                {
                    ScrollToEndSoon();
                }
                else if (ShouldScrollUpdatedMessage(chatRole) && ShouldAutoScroll())
                {
                    ScrollMessageSoon(GetScrollAnchor(message, chatRole));
                }

                UpdateTeleprompterFromTextMessage(message, text, shot, chatRole);
            });
        }

        /// <summary>
        /// Adds an assistant bubble. Placeholder text opens a new answer page and resets the answer
        /// group. Any other text continues the current answer and becomes the group's first bubble
        /// when there is none yet.
        /// </summary>
        public Border? BeginAnswerMessage(string text = "", bool manualRequest = false, bool automaticRequest = false)
        {
            return UiSafe.Do(_messagesPanel, action: () =>
            {
                var isNewAnswerRequest = IsNewAnswerPlaceholder(text);
                // Outside FROM_TOP, a manual request jumps to the end before the placeholder is
                // added.
                if (isNewAnswerRequest && manualRequest && !IsFromTopMode())
                {
                    ScrollToEndSoon();
                }

                if (isNewAnswerRequest)
                {
                    PrepareNewAnswer(automaticRequest);
                }

                _currentAnswerMessage = AddMessageToChat(text, ChatRole.ASSISTANT, manualRequest);
                if (isNewAnswerRequest)
                {
                    // In FROM_TOP an automatic answer does not scroll; its bubble is only recorded
                    // as the start of the group. Other new answers are anchored and scrolled to
                    // the top when their page is selected.
                    if (IsFromTopMode() && IsActiveAnswerPageAutomatic())
                    {
                        _currentAnswerGroupFirst = _currentAnswerMessage;
                    }
                    else
                    {
                        AnchorAndScrollNewAnswerIfSelected();
                    }
                }
                else if (_currentAnswerGroupFirst is null)
                {
                    _currentAnswerGroupFirst = _currentAnswerMessage;
                    // When the first continuation bubble opens a group in FROM_TOP and its page is
                    // selected, earlier bubbles are hidden once so the answer starts alone.
                    if (IsFromTopMode() && IsActiveAnswerPageSelected() && !_previousMessagesHiddenForCurrentAnswer)
                    {
                        HidePreviousMessages(_currentAnswerMessage);
                        _previousMessagesHiddenForCurrentAnswer = true;
                    }
                }

                return _currentAnswerMessage;
            });
        }

        /// <summary>
        /// Builds the bubble through AddMessageToChat so history, paging and scrolling apply, then
        /// replaces its text content with a math, diagram or code view from the parsed block.
        /// Returns null when AddMessageToChat does.
        /// </summary>
        public Border? BeginCodeMessage(
            string text,
            string language,
            ChatRole chatRole = ChatRole.ASSISTANT,
            bool manualRequest = false)
        {
            return UiSafe.Do(_messagesPanel, action: () =>
            {
                var border = AddMessageToChat(text, chatRole, manualRequest);
                if (border is null)
                {
                    return null;
                }

                // The parsed language decides both the bubble style and which kind of view is
                // built.
                var content = CodeBlockParser.Parse(text, language);
                ApplyCodeMessageContainerStyle(border, chatRole, content.Language);
                border.Child = CreateCodeContentView(content, chatRole);

                if (chatRole == ChatRole.ASSISTANT)
                {
                    _currentCodeMessage = border;
                    // The code bubble becomes the group start when none exists, or when the start
                    // is still the answer bubble holding only a placeholder or empty text. An
                    // answer that opens with code is then anchored on the code.
                    if (_currentAnswerGroupFirst is null ||
                        (ReferenceEquals(_currentAnswerGroupFirst, _currentAnswerMessage) &&
                         IsEmptyOrPlaceholderMessage(_currentAnswerMessage)))
                    {
                        _currentAnswerGroupFirst = border;
                        if (IsFromTopMode() && IsActiveAnswerPageSelected() && !_previousMessagesHiddenForCurrentAnswer)
                        {
                            HidePreviousMessages(border);
                            _previousMessagesHiddenForCurrentAnswer = true;
                        }
                    }
                }

                return border;
            });
        }

        /// <summary>
        /// Updates a code bubble as its streamed text grows. The existing view is updated in place
        /// when its type still fits the language; otherwise it is replaced. A null bubble is
        /// ignored.
        /// </summary>
        public void UpdateCodeMessage(Border border, string text, bool shot, bool manualRequest = false)
        {
            if (border is null)
            {
                return;
            }

            UiSafe.Do(border, action: () =>
            {
                // No language hint is passed here, unlike BeginCodeMessage, so the style and view
                // follow what the parser reads from the current text.
                var content = CodeBlockParser.Parse(text, null);
                ApplyCodeMessageContainerStyle(border, ChatRole.ASSISTANT, content.Language);

                if (CodeBlockParser.IsMathLanguage(content.Language))
                {
                    var markdown = MarkdownChatMessageView.CreateMathBlockMarkdown(content.Code);
                    var brush = GetForegroundBrush(ChatRole.ASSISTANT);

                    if (border.Child is MarkdownChatMessageView markdownView)
                    {
                        markdownView.Update(markdown, brush, _config.FontSize, _fontFamily);
                    }
                    else
                    {
                        border.Child = new MarkdownChatMessageView(
                            markdown,
                            brush,
                            _config.FontSize,
                            _fontFamily);
                    }
                }
                else if (CodeBlockParser.IsDiagramLanguage(content.Language))
                {
                    // A block whose language turns into a diagram language replaces a
                    // CodeBlockView with a UmlDiagramBlockView, and the reverse also holds.
                    if (border.Child is UmlDiagramBlockView umlView)
                    {
                        umlView.Update(text, content.Language, _config.CodeColorTheme);
                    }
                    else
                    {
                        border.Child = new UmlDiagramBlockView(text, content.Language, _config.FontSize, _config.CodeColorTheme);
                    }
                }
                else if (border.Child is CodeBlockView codeView)
                {
                    codeView.Update(text, content.Language, _config.CodeColorTheme);
                }
                else
                {
                    border.Child = new CodeBlockView(text, content.Language, _config.FontSize, _config.CodeColorTheme);
                }

                // The scroll rule is the same as for assistant text: never in FROM_TOP, and not
                // while auto-scroll is paused.
                if (ShouldScrollUpdatedMessage(ChatRole.ASSISTANT) && ShouldAutoScroll())
                {
                    ScrollMessageSoon(GetScrollAnchor(border, ChatRole.ASSISTANT));
                }

                UpdateTeleprompterFromCodeMessage(border, text, shot);
            });
        }

        /// <summary>
        /// handledEventsToo makes a right click reach the copy handler even after an inner control,
        /// such as a link or code view, has already handled the press.
        /// </summary>
        private void AttachCopyHandler(Border messageBorder)
        {
            messageBorder.AddHandler(
                global::Avalonia.Input.InputElement.PointerPressedEvent,
                OnMessagePointerPressed,
                RoutingStrategies.Bubble,
                handledEventsToo: true);
        }

        /// <summary>
        /// Reacts only to the right button. The event is marked handled only when a copy actually
        /// started, so other handlers still see clicks on empty bubbles.
        /// </summary>
        private void OnMessagePointerPressed(object? sender, global::Avalonia.Input.PointerPressedEventArgs e)
        {
            if (sender is not Border border ||
                !e.GetCurrentPoint(border).Properties.IsRightButtonPressed)
            {
                return;
            }

            if (CopyMessageToClipboard(border))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Reads the raw text through the bubble's content tree. Null or empty text returns false
        /// without touching the clipboard, and the copy itself runs without being awaited.
        /// </summary>
        private bool CopyMessageToClipboard(Border messageBorder)
        {
            var text = GetTextMessageRawText(messageBorder.Child);
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            SafeTask.FireAndForget(CopyMessageTextAsync(text), "Copy chat message");
            return true;
        }

        /// <summary>
        /// Without a top-level window there is no clipboard, and no toast appears. The toast is
        /// shown only after the clipboard write completes.
        /// </summary>
        private async Task CopyMessageTextAsync(string text)
        {
            var clipboard = TopLevel.GetTopLevel(_messagesPanel)?.Clipboard;
            if (clipboard is null)
            {
                return;
            }

            await clipboard.SetTextAsync(text);

            UiSafe.Do(_messagesPanel, action: () =>
            {
                _showMessageCopiedToast?.Invoke();
            });
        }

        /// <summary>
        /// Checks bubbles from newest to oldest, so the last added one under the point wins. Hidden
        /// or unmeasured bubbles are skipped. Each bubble's top-left corner is mapped into window
        /// coordinates and combined with its size for the hit test. Returns null when the panel is
        /// not inside a Window.
        /// </summary>
        private Border? FindMessageAtWindowPoint(Point windowPoint)
        {
            if (TopLevel.GetTopLevel(_messagesPanel) is not Window window)
            {
                return null;
            }

            foreach (var messageBorder in _messagesPanel.Children
                         .OfType<Border>()
                         .Reverse())
            {
                if (!messageBorder.IsVisible ||
                    messageBorder.Bounds.Width <= 0 ||
                    messageBorder.Bounds.Height <= 0)
                {
                    continue;
                }

                var position = messageBorder.TranslatePoint(new Point(0, 0), window);
                if (!position.HasValue)
                {
                    continue;
                }

                var rect = new Rect(position.Value, messageBorder.Bounds.Size);
                if (rect.Contains(windowPoint))
                {
                    return messageBorder;
                }
            }

            return null;
        }

        /// <summary>
        /// Math content becomes a markdown view of a math block. Other content is wrapped in a
        /// fenced block and shown as a diagram or code view depending on the language.
        /// </summary>
        private Control CreateCodeContentView(CodeBlockContent content, ChatRole chatRole)
        {
            if (CodeBlockParser.IsMathLanguage(content.Language))
            {
                return new MarkdownChatMessageView(
                    MarkdownChatMessageView.CreateMathBlockMarkdown(content.Code),
                    GetForegroundBrush(chatRole),
                    _config.FontSize,
                    _fontFamily);
            }

            var fenceText = BuildCodeFence(content.Code, content.Language);
            return CodeBlockParser.IsDiagramLanguage(content.Language)
                ? new UmlDiagramBlockView(fenceText, content.Language, _config.FontSize, _config.CodeColorTheme)
                : new CodeBlockView(fenceText, content.Language, _config.FontSize, _config.CodeColorTheme);
        }

        /// <summary>
        /// Math blocks keep text-bubble padding and the role's background. All other code blocks
        /// fill the bubble with zero padding and a transparent background.
        /// </summary>
        private void ApplyCodeMessageContainerStyle(Border border, ChatRole chatRole, string? language)
        {
            if (CodeBlockParser.IsMathLanguage(language))
            {
                border.Padding = new Thickness(
                    ChatMessageHorizontalPadding,
                    ChatMessageVerticalPadding,
                    ChatMessageHorizontalPadding,
                    ChatMessageVerticalPadding);
                border.Background = GetBackgroundBrush(chatRole);
                return;
            }

            border.Padding = new Thickness(0);
            border.Background = Brushes.Transparent;
        }

        /// <summary>
        /// Surrounds the code with a Markdown fence, trimming the language. For example, language "
        /// cs " gives a fence opened with "```cs", while a null or blank language gives "```text".
        /// </summary>
        private static string BuildCodeFence(string code, string? language)
        {
            var fenceLanguage = string.IsNullOrWhiteSpace(language)
                ? "text"
                : language.Trim();
            return $"```{fenceLanguage}\n{code}\n```";
        }

        /// <summary>
        /// Assistant text always uses the markdown view. Other roles use it only when the view
        /// itself asks for the advanced renderer. Otherwise a wrapping TextBlock gets clickable
        /// links or simple markdown formatting.
        /// </summary>
        private Control CreateTextMessageContent(string text, ChatRole chatRole, bool left)
        {
            var foreground = GetForegroundBrush(chatRole);
            if (ShouldUseMarkdownRenderer(text, chatRole))
            {
                return new MarkdownChatMessageView(text, foreground, _config.FontSize, _fontFamily);
            }

            var textBlock = new TextBlock
            {
                Foreground = foreground,
                TextWrapping = TextWrapping.Wrap,
                FontSize = _config.FontSize,
                HorizontalAlignment = left ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Left,
                FontFamily = GetConfiguredFontFamily()
            };

            if (LinkTextBlockHelper.ContainsLink(text))
            {
                LinkTextBlockHelper.SetTextWithLinks(textBlock, text, useHandCursor: true);
            }
            else
            {
                MarkdownTextBlockFormatter.SetText(textBlock, text);
            }

            return textBlock;
        }

        /// <summary>
        /// Keeps the existing control when the renderer kind is unchanged and replaces it
        /// otherwise. Colour, size, font and alignment are reapplied because the configuration may
        /// have changed since the bubble was built.
        /// </summary>
        private void UpdateTextMessageContent(Border message, string text, ChatRole chatRole)
        {
            var foreground = GetForegroundBrush(chatRole);
            var leftAligned = ShouldPlaceLeft(chatRole);

            if (message.Child is MarkdownChatMessageView markdownView)
            {
                if (ShouldUseMarkdownRenderer(text, chatRole))
                {
                    markdownView.Update(text, foreground, _config.FontSize, _fontFamily);
                }
                else
                {
                    message.Child = CreateTextMessageContent(text, chatRole, leftAligned);
                }

                return;
            }

            if (message.Child is TextBlock rawTextBlock)
            {
                if (ShouldUseMarkdownRenderer(text, chatRole))
                {
                    message.Child = new MarkdownChatMessageView(text, foreground, _config.FontSize, _fontFamily);
                    return;
                }

                rawTextBlock.Foreground = foreground;
                rawTextBlock.FontSize = _config.FontSize;
                rawTextBlock.FontFamily = GetConfiguredFontFamily();
                rawTextBlock.HorizontalAlignment = leftAligned ? HorizontalAlignment.Left : HorizontalAlignment.Right;
                rawTextBlock.VerticalAlignment = VerticalAlignment.Center;

                if (LinkTextBlockHelper.ContainsLink(text))
                {
                    LinkTextBlockHelper.SetTextWithLinks(rawTextBlock, text, useHandCursor: true);
                }
                else
                {
                    MarkdownTextBlockFormatter.SetText(rawTextBlock, text);
                }

                return;
            }

            // Any other content, such as a code view in a bubble that now receives text, is
            // rebuilt from scratch.
            message.Child = ShouldUseMarkdownRenderer(text, chatRole)
                ? new MarkdownChatMessageView(text, foreground, _config.FontSize, _fontFamily)
                : CreateTextMessageContent(text, chatRole, leftAligned);
        }

        private static bool ShouldUseMarkdownRenderer(string text, ChatRole chatRole)
        {
            return ShouldUseMarkdownRendererByDefault(chatRole) ||
                   MarkdownChatMessageView.ShouldUseAdvancedRenderer(text);
        }

        private static bool ShouldUseMarkdownRendererByDefault(ChatRole chatRole)
        {
            return chatRole is ChatRole.ASSISTANT;
        }

        /// <summary>
        /// When called off the UI thread, the same call is handed to UiSafe.Do. A session-results
        /// link is rendered as a localized link button that opens session history for the parsed
        /// date; other text becomes a centered TextBlock. System bubbles get no history entry and
        /// no page. They follow the end only outside FROM_TOP, when no answer is streaming and the
        /// view was at the end.
        /// </summary>
        public Border? ShowSystemMessage(string text, SystemMessageType type = SystemMessageType.Default) =>
            !Dispatcher.UIThread.CheckAccess()
                ? UiSafe.Do<Border?>(_messagesPanel, action: () => ShowSystemMessage(text, type))
                : UiSafe.Do<Border?>(_messagesPanel, action: () =>
                {
                    var displayText = text;
                    var isSessionResultsLink = SessionHistoryChatMessage.TryParse(text, out var sessionDate);
                    if (isSessionResultsLink)
                    {
                        displayText = TranslationManager.GetUiTranslation("open_daily_session_stats_link");
                    }

                    var messageBorder = new Border
                    {
                        Background = GetSystemBackground(type),
                        Padding = new Thickness(3),
                        Margin = new Thickness(3),
                        CornerRadius = new CornerRadius(2),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        MinWidth = 200
                    };

                    AttachCopyHandler(messageBorder);

                    var messageContent = isSessionResultsLink
                        ? (Control)CreateSessionResultsLinkButton(
                            displayText,
                            sessionDate,
                            GetSystemForeground(type),
                            _config.FontSize)
                        : CreateSystemTextBlock(displayText, type);

                    var shouldKeepAtEnd = _scrollPositionController.IsScrolledToEnd();
                    if (shouldKeepAtEnd && CanResumeAutoScrollAtEnd())
                    {
                        _scrollPositionController.ResumeAutoScroll(scrollToEnd: true);
                    }

                    messageBorder.Child = messageContent;
                    _messagesPanel.Children.Add(messageBorder);

                    if (_config.ChatDisplayDirection != ChatDisplayDirection.FROM_TOP &&
                        ShouldAutoPositionNewMessage(ChatRole.INTERVIEWER, shouldKeepAtEnd) &&
                        ShouldAutoScroll())
                    {
                        ScrollToEndSoon();
                    }

                    return messageBorder;
                });

        /// <summary>
        /// System text is always passed through the link helper, so any link in it can be clicked.
        /// </summary>
        private TextBlock CreateSystemTextBlock(string text, SystemMessageType type)
        {
            var textBlock = new TextBlock
            {
                Foreground = GetSystemForeground(type),
                TextWrapping = TextWrapping.Wrap,
                FontSize = _config.FontSize,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            LinkTextBlockHelper.SetTextWithLinks(textBlock, text, useHandCursor: true);
            return textBlock;
        }

        /// <summary>
        /// Builds a borderless link whose text is underlined and centered. A click marks the event
        /// handled and opens session history for the given date. Failures are reported inside
        /// OpenSessionHistoryAsync.
        /// </summary>
        private HyperlinkButton CreateSessionResultsLinkButton(
            string text,
            DateOnly? sessionDate,
            IBrush foreground,
            double fontSize)
        {
            var linkText = new TextBlock
            {
                Foreground = foreground,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.None,
                FontSize = fontSize,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextDecorations = TextDecorations.Underline,
                FontWeight = FontWeight.SemiBold
            };

            UiSafe.Do(linkText, () => linkText.Text = text);

            var button = new HyperlinkButton();
            button.Content = linkText;
            button.Padding = new Thickness(0);
            button.Margin = new Thickness(0);
            button.BorderThickness = new Thickness(0);
            button.Background = Brushes.Transparent;
            button.Cursor = new Cursor(StandardCursorType.Hand);
            button.HorizontalAlignment = HorizontalAlignment.Center;
            button.VerticalAlignment = VerticalAlignment.Center;
            button.Click += async (_, e) =>
            {
                e.Handled = true;
                await OpenSessionHistoryAsync(sessionDate);
            };

            return button;
        }

        /// <summary>
        /// Shows update notes with fixed colours instead of the configured ones. The version ids
        /// are passed to the link helper together with the text. Called off the UI thread, it hands
        /// the call to UiSafe.Do and returns null, so such callers never get the bubble back.
        /// </summary>
        public Border? ShowUpdateAnnouncement(string text, IReadOnlyCollection<string> versionIds)
        {
            if (!Dispatcher.UIThread.CheckAccess())
            {
                UiSafe.Do<Border?>(_messagesPanel, action: () => ShowUpdateAnnouncement(text, versionIds));
                return null;
            }

            return UiSafe.Do<Border?>(_messagesPanel, action: () =>
            {
                var messageBorder = new Border
                {
                    Background = CreateBrush("#E6F2ED", "#E6F2ED"),
                    Padding = new Thickness(3),
                    Margin = new Thickness(3),
                    CornerRadius = new CornerRadius(2),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    MinWidth = 200
                };

                AttachCopyHandler(messageBorder);

                var textBlock = new TextBlock
                {
                    Foreground = CreateBrush("#000000", "#000000"),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = _config.FontSize,
                    TextAlignment = TextAlignment.Left,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };

                LinkTextBlockHelper.SetTextWithLinks(textBlock, text, useHandCursor: false, versionIds);

                var shouldKeepAtEnd = _scrollPositionController.IsScrolledToEnd();
                if (shouldKeepAtEnd && CanResumeAutoScrollAtEnd())
                {
                    _scrollPositionController.ResumeAutoScroll(scrollToEnd: true);
                }

                messageBorder.Child = textBlock;
                _messagesPanel.Children.Add(messageBorder);

                if (_config.ChatDisplayDirection != ChatDisplayDirection.FROM_TOP &&
                    ShouldAutoPositionNewMessage(ChatRole.INTERVIEWER, shouldKeepAtEnd) &&
                    ShouldAutoScroll())
                {
                    ScrollToEndSoon();
                }

                return messageBorder;
            });
        }

        /// <summary>
        /// The owner is the panel's window, or else the application's main window; without either,
        /// an exception is thrown. Any failure is logged and shown in the chat as a warning system
        /// message.
        /// </summary>
        private async Task OpenSessionHistoryAsync(DateOnly? sessionDate)
        {
            try
            {
                var owner = TopLevel.GetTopLevel(_messagesPanel) as Window
                    ?? ResolveMainWindow(null);

                if (owner is null)
                {
                    throw new InvalidOperationException("Не удалось определить окно программы.");
                }

                await SessionHistoryWindowService.OpenAsync(owner, mainWindow: ResolveMainWindow(owner), sessionDate: sessionDate);
            }
            catch (Exception ex)
            {
                LogHelper.Log("Open local session history failed: " + ex.Message, ex);
                ShowSystemMessage(
                    TranslationManager.TranslateUiText("Не удалось открыть историю: ") + ex.Message,
                    SystemMessageType.Warning);
            }
        }

        /// <summary>
        /// Prefers the given owner when it is the main window. Otherwise takes the main window of a
        /// classic desktop lifetime, and returns null in any other case.
        /// </summary>
        private static MainWindow? ResolveMainWindow(Window? owner)
        {
            if (owner is MainWindow mainWindow)
            {
                return mainWindow;
            }

            if (global::Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime
                {
                    MainWindow: MainWindow currentMainWindow
                })
            {
                return currentMainWindow;
            }

            return null;
        }

        /// <summary>
        /// Uses the first alternative, trimmed. A result the duplicate filter rejects closes that
        /// source's open bubble, so the next result starts fresh. Microphone results grow a
        /// CANDIDATE bubble and speaker results grow an INTERVIEWER bubble. A new speaker bubble
        /// records its history index as the current question.
        /// </summary>
        public void HandleSpeechRecognizePartial(SpeechRecognizeResultMessage parsedMessage)
        {
            if (parsedMessage.Alternatives.Count == 0)
            {
                return;
            }

            var text = parsedMessage.Alternatives[0].Trim();
            if (string.IsNullOrEmpty(text))
            {
                LogHelper.Log($"[STT chat partial][{parsedMessage.Source}] ignored empty text");
                return;
            }
            LogHelper.Log($"[STT chat partial][{parsedMessage.Source}] {text}");

            if (FinalDuplicateFilter.ShouldIgnore(
                    text,
                    parsedMessage.Source,
                    GetLastMessageTextByRole))
            {
                ResetPartialForSource(parsedMessage.Source);
                return;
            }

            if (parsedMessage.Source == AudioSourceType.MICROPHONE)
            {
                // With both sources active, speaker priority on and the streaming multi-language
                // model, a partial from one source closes the other source's bubble so that bubble
                // is not continued.
                if (ShouldResetOtherSourceOnPartial())
                {
                    _currentPartialMessage = null;
                }

                if (_currentPartialMicMessage is null)
                {
                    _currentPartialMicMessage = AddMessageToChat(text, ChatRole.CANDIDATE);
                }
                else
                {
                    UpdateMessage(_currentPartialMicMessage, text, false, ChatRole.CANDIDATE);
                }

                if (text.TrimEnd().EndsWith("...", StringComparison.Ordinal))
                {
                    if (_currentPartialMicMessage?.Tag is int idx && idx >= 0)
                    {
                        _questionIndex = idx;
                    }

                    _currentPartialMicMessage = null;
                }

                return;
            }

            if (ShouldResetOtherSourceOnPartial())
            {
                _currentPartialMicMessage = null;
            }

            if (_currentPartialMessage is null)
            {
                _currentPartialMessage = AddMessageToChat(text, ChatRole.INTERVIEWER);
                _questionIndex = _history.LastIndex;
            }
            else
            {
                UpdateMessage(_currentPartialMessage, text, false, ChatRole.INTERVIEWER);
            }
        }

        /// <summary>
        /// Starts the async handling without awaiting it and returns at once. The task name
        /// includes the source so log entries can be told apart.
        /// </summary>
        public void HandleSpeechRecognizeFinal(SpeechRecognizeResultMessage parsedMessage, bool autoMode = false)
        {
            SafeTask.FireAndForget(
                () => HandleSpeechRecognizeFinalAsync(parsedMessage, autoMode),
                $"AvaloniaChatMessageHandler.HandleSpeechRecognizeFinal[{parsedMessage.Source}]");
        }

        /// <summary>
        /// Completes the bubble for the result's source. A microphone final closes the speaker
        /// partial, records the question and may ask for an advisor answer or a one-shot answer. A
        /// speaker final may start translation, then asks for an answer in automatic recognition,
        /// in autoMode, or when the one-shot flag is set.
        /// </summary>
        private async Task HandleSpeechRecognizeFinalAsync(SpeechRecognizeResultMessage parsedMessage, bool autoMode = false)
        {
            if (parsedMessage.Alternatives.Count == 0)
            {
                return;
            }

            var text = parsedMessage.Alternatives[0].Trim();
            if (text.Length == 0)
            {
                LogHelper.Log($"[STT chat final][{parsedMessage.Source}] ignored empty text");
                return;
            }
            LogHelper.Log($"[STT chat final][{parsedMessage.Source}] {text}");

            if (FinalDuplicateFilter.ShouldIgnore(
                    text,
                    parsedMessage.Source,
                    GetLastMessageTextByRole))
            {
                ResetPartialForSource(parsedMessage.Source);
                return;
            }

            if (parsedMessage.Source == AudioSourceType.MICROPHONE)
            {
                // A microphone final always closes the open speaker bubble, so later speaker text
                // starts a new message.
                _currentPartialMessage = null;
                var micQuestionIndex = -1;

                if (_currentPartialMicMessage is null)
                {
                    _currentPartialMicMessage = AddMessageToChat(text, ChatRole.CANDIDATE);
                }
                else
                {
                    UpdateMessage(_currentPartialMicMessage, text, false, ChatRole.CANDIDATE);
                }

                if (_currentPartialMicMessage?.Tag is int idx && idx >= 0)
                {
                    micQuestionIndex = idx;
                    _questionIndex = idx;
                }

                _currentPartialMicMessage = null;

                // In continuous advisor mode each microphone question gets an advisor answer.
                // Errors are logged so the rest of the handling still runs.
                if (_config.AdvisorEnabled &&
                    _config.AdvisorMode == AssistantResponseMode.CONTINUOUS &&
                    _answerProcessor != null &&
                    micQuestionIndex >= 0)
                {
                    try
                    {
                        await _answerProcessor.ProcessAnswerStreamAsync(
                            micQuestionIndex,
                            false,
                            null,
                            false,
                            true,
                            true);
                    }
                    catch (Exception exception)
                    {
                        LogHelper.Log($"[Advisor] Error processing advisor response (Avalonia): {exception}");
                    }
                }

                // The one-shot flags are copied and cleared before awaiting, so a request made
                // during the answer applies to the next final rather than being lost.
                if (TextFromRecognizeNow && _answerProcessor != null && micQuestionIndex >= 0)
                {
                    var addClipBoard = TextFromRecognizeNow;
                    var useKnowledgeFromRecognizeNow = UseKnowledgeFromRecognizeNow;
                    TextFromRecognizeNow = false;
                    UseKnowledgeFromRecognizeNow = null;

                    await _answerProcessor.ProcessAnswerStreamAsync(
                        micQuestionIndex,
                        addClipBoard,
                        useKnowledgeFromRecognizeNow,
                        false,
                        false,
                        false);
                }

                return;
            }

            _currentPartialMicMessage = null;

            if (_currentPartialMessage is null)
            {
                _currentPartialMessage = AddMessageToChat(text, ChatRole.INTERVIEWER);
                _questionIndex = _history.LastIndex;
            }
            else
            {
                UpdateMessage(_currentPartialMessage, text, false, ChatRole.INTERVIEWER);
            }

            _currentPartialMessage = null;
            RestoreRecordingStatusAfterMultilangFinal();

            // Automatic translation runs without being awaited. A one-shot translation request
            // instead awaits the translation and then skips answering.
            if (!TranslateFromRecognizeNow)
            {
                StartAutomaticRecognizedTranslation(text);
            }

            if (TranslateFromRecognizeNow)
            {
                TranslateFromRecognizeNow = false;
                await TranslateRecognizedTextSafeAsync(text);
                return;
            }

            // Multi-language MANUAL mode disables automatic answering, even when recognition mode
            // is AUTO.
            if ((_config.RecognizeMode == RecognizeMode.AUTO &&
                !(_config.SttModel == SttModel.MULTI_LANG && _config.MultiLangModelMode == MultilLangModelMode.MANUAL)) ||
                autoMode ||
                TextFromRecognizeNow)
            {
                var addClipBoard = TextFromRecognizeNow;
                // Inside this branch the repeated condition is always true, so avoidPickClipBoard
                // is simply the opposite of addClipBoard. A one-shot request gives true and false;
                // automatic mode gives false and true.
                var avoidPickClipBoard = !addClipBoard && ((_config.RecognizeMode == RecognizeMode.AUTO &&
                                                            !(_config.SttModel == SttModel.MULTI_LANG && _config.MultiLangModelMode == MultilLangModelMode.MANUAL)) || autoMode || TextFromRecognizeNow);
                var useKnowledgeFromRecognizeNow = UseKnowledgeFromRecognizeNow;
                TextFromRecognizeNow = false;
                UseKnowledgeFromRecognizeNow = null;

                if (_answerProcessor != null)
                {
                    await _answerProcessor.ProcessAnswerStreamAsync(
                        _questionIndex,
                        addClipBoard,
                        useKnowledgeFromRecognizeNow,
                        false,
                        false,
                        avoidPickClipBoard);
                }
            }
        }

        /// <summary>
        /// Translates only when a template is selected, its mode is AUTO or MANUAL, and it names a
        /// target language. The translation is not awaited. Errors while starting it are logged
        /// here, and errors during it are logged by TranslateRecognizedTextSafeAsync.
        /// </summary>
        private void StartAutomaticRecognizedTranslation(string text)
        {
            try
            {
                var template = _answerProcessor?.TemplateProvider.GetSelectedTemplateModel();
                var translationMode = template?.RecognizedTranslationMode ?? RecognizedTranslationMode.AUTO;
                if (_answerProcessor != null &&
                    (translationMode == RecognizedTranslationMode.AUTO ||
                     translationMode == RecognizedTranslationMode.MANUAL) &&
                    template != null &&
                    !string.IsNullOrWhiteSpace(template.RecognizedPhrasesTranslationLanguage))
                {
                    _ = TranslateRecognizedTextSafeAsync(text);
                }
            }
            catch (Exception exception)
            {
                LogHelper.Log($"Error in automatic translation of recognized text (Avalonia): {exception}");
            }
        }

        /// <summary>
        /// Blank text and a missing processor are skipped. Exceptions are logged rather than passed
        /// to the caller.
        /// </summary>
        private async Task TranslateRecognizedTextSafeAsync(string text)
        {
            try
            {
                if (_answerProcessor != null && !string.IsNullOrWhiteSpace(text))
                {
                    await _answerProcessor.TranslateRecognizedTextIfNeededAsync(text).ConfigureAwait(false);
                }
            }
            catch (Exception exception)
            {
                LogHelper.Log($"[TranslateRecognizedTextIfNeededAsync error] {DateTime.Now} {exception}{Environment.NewLine}");
            }
        }

        /// <summary>
        /// In the manual multi-language modes a final result puts the status line back to the
        /// recording text.
        /// </summary>
        private void RestoreRecordingStatusAfterMultilangFinal()
        {
            var isMultilangManual = _config.SttModel == SttModel.MULTI_LANG &&
                                    _config.MultiLangModelMode is MultilLangModelMode.MANUAL_ONE_TIME_ONLY or MultilLangModelMode.MANUAL;
            if (isMultilangManual)
            {
                _recordingStatusUpdater?.Invoke(TranslationManager.GetUiTranslation("status_recording_audio"));
            }
        }

        /// <summary>
        /// Looks up a valid question index in history; -1 is the fallback. With a valid index, the
        /// answer is generated for it on the thread pool. Without one, a pending multi-shot
        /// screenshot request is answered with empty history and an empty question. Otherwise
        /// nothing happens.
        /// </summary>
        public async Task ProcessAnswerAsync(bool manualRequest, bool? useKnowledge = null)
        {
            if (_answerProcessor is null)
            {
                return;
            }

            var validQuestionIndex = UiSafe.Do(
                _messagesPanel,
                action: _history.GetValidQuestionIndex,
                defaultValue: () => -1);

            if (validQuestionIndex >= 0)
            {
                await Task.Run(() => _answerProcessor.ProcessAnswerStreamAsync(
                    validQuestionIndex,
                    manualRequest,
                    useKnowledge,
                    false,
                    false,
                    false))
                    .ConfigureAwait(false);
            }
            else if (AppState.ScreenShotService?.HasPendingMultiShotRequest ?? false)
            {
                await Task.Run(() => _answerProcessor.ProcessAnswerStreamAsync(
                    new List<ChatHistoryMessage>(),
                    string.Empty,
                    manualRequest,
                    false,
                    false,
                    false,
                    useKnowledge,
                    false,
                    false,
                    false))
                    .ConfigureAwait(false);
            }
        }

        public void AddMessageToHistoryOnly(string text, ChatRole chatRole)
        {
            UiSafe.Do(_messagesPanel, action: () => _history.Add(text, chatRole));
        }

        /// <summary>
        /// Records only a reference to the screenshot file in history. No bubble is created.
        /// </summary>
        public void AddScreenshotToHistoryOnly(string filePath, DateTime? createdAt = null)
        {
            UiSafe.Do(_messagesPanel, action: () =>
            {
                _history.AddScreenshotReference(filePath, createdAt);
                return true;
            }, defaultValue: () => false);
        }

        /// <summary>
        /// A bubble that is still in the panel is removed, its history entry is marked deleted by
        /// the index in Tag, and it leaves its answer page, which may drop or reselect a page.
        /// Outside FROM_TOP the view then scrolls to the end, even if the bubble was not found.
        /// </summary>
        public void RemoveMessage(Border message)
        {
            if (message is null)
            {
                return;
            }

            UiSafe.Do(_messagesPanel, action: () =>
            {
                if (_messagesPanel.Children.Contains(message))
                {
                    _messagesPanel.Children.Remove(message);

                    if (message.Tag is int idx && idx >= 0)
                    {
                        _history.MarkDeleted(idx);
                    }

                    RemoveAnswerPageMessage(message);
                }

                if (_config.ChatDisplayDirection != ChatDisplayDirection.FROM_TOP)
                {
                    ScrollToEndSoon();
                }
            });
        }

        /// <summary>
        /// Starts a new session id from local time in the yyyyMMdd_HHmmss format, then clears
        /// history, every bubble, all pages, streaming state and the one-shot flags. Auto-scroll is
        /// resumed, and listeners are notified that navigation is now empty.
        /// </summary>
        public void Reset()
        {
            AppState.SessionId = DateTime.Now.ToString("yyyyMMdd_HHmmss");

            UiSafe.Do(_messagesPanel, action: () =>
            {
                _history.Reset();

                _messagesPanel.Children.Clear();

                _currentPartialMessage = null;
                _currentPartialMicMessage = null;
                _currentAnswerMessage = null;
                _currentCodeMessage = null;
                _currentAnswerGroupFirst = null;
                _answerPages.Clear();
                _activeAnswerPage = null;
                _selectedAnswerPageIndex = -1;
                _questionIndex = -1;
                _activeAnswerReceivers = 0;
                _bottomFollowUserMessage = null;
                _previousMessagesHiddenForCurrentAnswer = false;
                _teleprompterStartPending = false;
                _scrollPositionController.ResumeAutoScroll(scrollToEnd: true);

                TextFromRecognizeNow = false;
                UseKnowledgeFromRecognizeNow = null;
                TranslateFromRecognizeNow = false;
                _teleprompterAccumulator.Reset();
                NotifyAnswerPageNavigationChanged();
            });
        }

        /// <summary>
        /// Feeds streamed assistant text to the teleprompter. Nothing happens when the teleprompter
        /// is off, when this is a screenshot answer, or before the first assistant bubble. Only the
        /// current answer bubble or the group's first bubble counts, and placeholder text is
        /// skipped.
        /// </summary>
        private void UpdateTeleprompterFromTextMessage(Border message, string text, bool shot, ChatRole chatRole)
        {
            if (!AppState.Config.GetBool("TelePrompterEnabled", false) || shot || chatRole != ChatRole.ASSISTANT || !AppState.TeleprompterInProgress)
            {
                return;
            }

            if (!ReferenceEquals(message, _currentAnswerMessage) &&
                !(_currentAnswerGroupFirst is not null && ReferenceEquals(message, _currentAnswerGroupFirst)))
            {
                return;
            }

            var normalized = text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(normalized) || normalized.StartsWith(Const.REQUEST_ANSWER_PREFIX, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // A rewrite of the group's first bubble restarts accumulation, so the teleprompter
            // text is rebuilt from the answer's start instead of appending duplicates.
            if (ReferenceEquals(message, _currentAnswerGroupFirst))
            {
                _teleprompterAccumulator.Reset();
            }

            var prompterText = _teleprompterAccumulator.UpdateCurrentAnswerTextForTeleprompter(message, normalized);
            if (!string.IsNullOrEmpty(prompterText))
            {
                TeleprompterManager.UpdateText(
                    prompterText,
                    clickThrough: true,
                    startNewText: TakeTeleprompterStartPending());
            }
        }

        /// <summary>
        /// Code bubbles follow the same rules as text. With the hide-code setting on, any block
        /// except a markdown fence is replaced by fixed text before accumulation.
        /// </summary>
        private void UpdateTeleprompterFromCodeMessage(Border border, string text, bool shot)
        {
            if (!AppState.Config.GetBool("TelePrompterEnabled", false) || shot || !AppState.TeleprompterInProgress)
            {
                return;
            }

            if (!ReferenceEquals(border, _currentCodeMessage) &&
                !(_currentAnswerGroupFirst is not null && ReferenceEquals(border, _currentAnswerGroupFirst)))
            {
                return;
            }

            var normalized = (text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(normalized))
            {
                return;
            }

            var isMarkdown = normalized.StartsWith("```markdown", StringComparison.OrdinalIgnoreCase);
            var displayText = AppState.Config.GetBool("TelePrompterHideCode", false) && !isMarkdown ? "[код опущен]" : normalized;

            if (ReferenceEquals(border, _currentAnswerGroupFirst))
            {
                _teleprompterAccumulator.Reset();
            }

            var accumulatedPrompterText = _teleprompterAccumulator.UpdateCurrentAnswerTextForTeleprompter(border, displayText);
            if (!string.IsNullOrEmpty(accumulatedPrompterText))
            {
                TeleprompterManager.UpdateText(
                    accumulatedPrompterText,
                    clickThrough: true,
                    startNewText: TakeTeleprompterStartPending());
            }
        }

        /// <summary>
        /// A blank message falls back to the default constant. History records the context break
        /// first, then a system bubble shows the same text.
        /// </summary>
        public void ClearContext(string? message = null)
        {
            var contextMessage = string.IsNullOrWhiteSpace(message)
                ? Const.CONTEXT_CLEARED_MESSAGE
                : message;

            _history.ClearContext(contextMessage);
            ShowSystemMessage(contextMessage, SystemMessageType.ContextCleared);
        }

        /// <summary>
        /// Unhides every child, including ones hidden by paging, and clears the hidden-once flag so
        /// a later answer may hide again.
        /// </summary>
        public void ShowAllMessages(bool scrollToEndAfter = false)
        {
            UiSafe.Do(_messagesPanel, action: () =>
            {
                foreach (var child in _messagesPanel.Children)
                {
                    child.IsVisible = true;
                }

                _previousMessagesHiddenForCurrentAnswer = false;
                NormalizeSelectedAnswerPageIndex();
                NotifyAnswerPageNavigationChanged();

                if (scrollToEndAfter)
                {
                    ScrollToEndSoon();
                }
            });
        }

        /// <summary>
        /// The fallback state reports no paging, no buttons and zero counts.
        /// </summary>
        public AnswerPageNavigationState GetAnswerPageNavigationState()
        {
            return UiSafe.Do(
                _messagesPanel,
                action: GetAnswerPageNavigationStateCore,
                defaultValue: () => new AnswerPageNavigationState(false, false, false, false, 0, 0));
        }

        /// <summary>
        /// Paging happens only in FROM_TOP mode, as NavigateAnswerPage returns early otherwise.
        /// </summary>
        public void ShowPreviousAnswerPage()
        {
            UiSafe.Do(_messagesPanel, () => NavigateAnswerPage(-1));
        }

        public void ShowNextAnswerPage()
        {
            UiSafe.Do(_messagesPanel, () => NavigateAnswerPage(1));
        }

        public void ShowLatestAnswerPage()
        {
            ShowLatestAnswerPage(scroll: true);
        }

        /// <summary>
        /// Forces the scroll even while paused and resumes following the end, both at once and
        /// again when the posted scroll runs.
        /// </summary>
        public void ScrollToEnd()
        {
            ScrollToEndSoon(force: true, resumeAutoScroll: true);
        }

        /// <summary>
        /// Tells the scroll controller that the user moved the view, so automatic scrolling can
        /// pause.
        /// </summary>
        public void NotifyUserScrollIntent()
        {
            UiSafe.Do(_scrollViewer, _scrollPositionController.NotifyUserScrollIntent);
        }

        /// <summary>
        /// Counts overlapping answer streams. The first stream to start resumes following the end
        /// when the view is already there.
        /// </summary>
        public void BeginAnswerReception()
        {
            UiSafe.Do(_messagesPanel, () =>
            {
                if (_activeAnswerReceivers == 0 && _scrollPositionController.IsScrolledToEnd())
                {
                    _scrollPositionController.ResumeAutoScroll(scrollToEnd: true);
                }

                _activeAnswerReceivers++;
            });
        }

        /// <summary>
        /// The counter never drops below zero. When the last stream ends, an active page that
        /// received no bubbles is removed.
        /// </summary>
        public void FinishAnswerReception()
        {
            UiSafe.Do(_messagesPanel, () =>
            {
                if (_activeAnswerReceivers > 0)
                {
                    _activeAnswerReceivers--;
                }

                if (_activeAnswerReceivers == 0)
                {
                    RemoveEmptyActiveAnswerPage();
                }
            });
        }

        public void SaveChatHistory()
        {
            UiSafe.Do(_messagesPanel, action: () => _history.SaveChatHistory());
        }

        public List<ChatHistoryMessage> GetHistoryBefore(int index, int maxCount)
        {
            return UiSafe.Do(
                _messagesPanel,
                action: () => _history.GetHistoryBefore(index, maxCount),
                defaultValue: () => new List<ChatHistoryMessage>());
        }

        public List<ChatHistoryMessage> GetLastChatHistory(int maxCount)
        {
            return UiSafe.Do(
                _messagesPanel,
                action: () => _history.GetLastChatHistory(maxCount),
                defaultValue: () => new List<ChatHistoryMessage>());
        }

        public string GetChatMessageByIndex(int index)
        {
            return UiSafe.Do(
                _messagesPanel,
                action: () => _history.GetMessageByIndex(index),
                defaultValue: () => string.Empty);
        }

        public ChatHistoryMessage? GetLastMessageIncludingTranslate()
        {
            return UiSafe.Do(
                _messagesPanel,
                action: _history.GetLastMessageIncludingTranslate);
        }

        public string? GetFirstUserTextFromEnd()
        {
            return UiSafe.Do(_messagesPanel, action: _history.GetFirstUserTextFromEnd);
        }

        public List<string> GetUserHistoryForTranslation()
        {
            return UiSafe.Do(
                _messagesPanel,
                action: _history.GetUserHistoryForTranslation,
                defaultValue: () => new List<string>());
        }

        /// <summary>
        /// Blank input is never translated. Text is compared trimmed and ignoring case, so "Hello "
        /// after "hello" is skipped. Returns false when the check falls back to its default.
        /// </summary>
        public bool ShouldTranslateText(string textToTranslate)
        {
            if (string.IsNullOrWhiteSpace(textToTranslate))
            {
                return false;
            }

            return UiSafe.Do(
                _messagesPanel,
                action: () => string.IsNullOrWhiteSpace(_lastTranslatedText) ||
                              !string.Equals(textToTranslate.Trim(), _lastTranslatedText!.Trim(), StringComparison.OrdinalIgnoreCase),
                defaultValue: () => false);
        }

        public void SetLastTranslatedText(string text)
        {
            UiSafe.Do(_messagesPanel, action: () => _lastTranslatedText = text);
        }

        private string? GetLastMessageTextByRole(ChatRole role)
        {
            return _history.GetLastMessageTextByRole(role);
        }

        /// <summary>
        /// A null source, or any source other than microphone and speaker, leaves both open bubbles
        /// as they are.
        /// </summary>
        private void ResetPartialForSource(AudioSourceType? source)
        {
            if (source == AudioSourceType.MICROPHONE)
            {
                _currentPartialMicMessage = null;
            }
            else if (source == AudioSourceType.SPEAKER)
            {
                _currentPartialMessage = null;
            }
        }

        /// <summary>
        /// Reads the global runtime configuration, not _config. All three conditions must hold.
        /// </summary>
        private static bool ShouldResetOtherSourceOnPartial()
        {
            var config = AppState.RuntimeConfig;

            return config.AudioSourceType == AudioSourceType.SPEAKER_AND_MICROPHONE &&
                   config.SpeakerPriorityWhenBothVoices &&
                   config.SttModel == SttModel.MULTI_LANG_STREAM;
        }

        /// <summary>
        /// Other user-side roles never count as new, so they do not clear the last translated text.
        /// </summary>
        private bool IsNewUserMessage(ChatRole chatRole)
        {
            return chatRole switch
            {
                ChatRole.INTERVIEWER => _currentPartialMessage is null,
                ChatRole.CANDIDATE => _currentPartialMicMessage is null,
                _ => false
            };
        }

        private bool IsFromTopMode()
        {
            return _config.ChatDisplayDirection == ChatDisplayDirection.FROM_TOP;
        }

        private bool ShouldAutoScroll()
        {
            return !_scrollPositionController.IsAutoScrollPaused;
        }

        /// <summary>
        /// Following the end may resume when AutoScrollToEnd is on, or at any time no answer is
        /// streaming.
        /// </summary>
        private bool CanResumeAutoScrollAtEnd()
        {
            return ShouldAutoScrollToEnd() || _activeAnswerReceivers == 0;
        }

        private static bool ShouldScrollForRole(ChatRole chatRole)
        {
            return chatRole is ChatRole.ASSISTANT or ChatRole.TRANSLATE;
        }

        /// <summary>
        /// Assistant and translation updates scroll, but assistant updates never do in FROM_TOP,
        /// where the page scrolls to its top instead.
        /// </summary>
        private bool ShouldScrollUpdatedMessage(ChatRole chatRole)
        {
            return ShouldScrollForRole(chatRole) &&
                   (chatRole != ChatRole.ASSISTANT || _config.ChatDisplayDirection != ChatDisplayDirection.FROM_TOP);
        }

        /// <summary>
        /// Null or empty text is never a placeholder. Anything starting with the request prefix or
        /// equal to one of the placeholder constants counts, ignoring case.
        /// </summary>
        private static bool IsNewAnswerPlaceholder(string? text)
        {
            return !string.IsNullOrEmpty(text) &&
                   (text.StartsWith(Const.REQUEST_ANSWER_PREFIX, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(text, Const.REQUEST_ANSWER_PLACEHOLDER, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(text, Const.REQUEST_ANSWER_THINKING_PLACEHOLDER, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(text, Const.REQUEST_SHOT_PLACEHOLDER, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns false when the content type is unknown, so such a bubble is treated as holding
        /// real text.
        /// </summary>
        private static bool IsEmptyOrPlaceholderMessage(Border border)
        {
            var text = GetTextMessageRawText(border?.Child);
            return text is not null && (string.IsNullOrEmpty(text) || IsNewAnswerPlaceholder(text));
        }

        /// <summary>
        /// Opens a page, resets the group state and arms the teleprompter restart. For a manual
        /// request in FROM_TOP whose page is selected, every bubble is hidden so the new answer
        /// appears alone. Automatic requests wait until their text arrives.
        /// </summary>
        private void PrepareNewAnswer(bool automaticRequest)
        {
            BeginAnswerPage(automaticRequest);
            _currentAnswerGroupFirst = null;
            _currentCodeMessage = null;
            _previousMessagesHiddenForCurrentAnswer = false;
            _teleprompterAccumulator.Reset();
            _teleprompterStartPending = true;

            if (!IsFromTopMode()
                || automaticRequest
                || !IsActiveAnswerPageSelected())
            {
                return;
            }

            UiSafe.Do(_messagesPanel, () =>
            {
                foreach (var child in _messagesPanel.Children)
                {
                    child.IsVisible = false;
                }
            });
        }

        /// <summary>
        /// Records the new answer bubble as the group's first bubble, and scrolls it to the top
        /// only in FROM_TOP with its page selected.
        /// </summary>
        private void AnchorAndScrollNewAnswerIfSelected()
        {
            _currentAnswerGroupFirst = _currentAnswerMessage;
            if (IsFromTopMode() && IsActiveAnswerPageSelected())
            {
                ScrollMessageSoon(_currentAnswerMessage, top: true);
            }
        }

        /// <summary>
        /// Applies only to an automatic page in FROM_TOP that is selected, and only once per
        /// answer. It is true when real text first replaces the current answer bubble's empty or
        /// placeholder text. Because automatic answers do not hide anything in PrepareNewAnswer,
        /// this is where hiding happens for them.
        /// </summary>
        private bool ShouldHidePreviousForUpdatedAnswer(Border message, string text, ChatRole chatRole)
        {
            if (!IsFromTopMode() ||
                !IsActiveAnswerPageAutomatic() ||
                chatRole != ChatRole.ASSISTANT ||
                message is null ||
                !ReferenceEquals(message, _currentAnswerMessage) ||
                !IsActiveAnswerPageSelected() ||
                string.IsNullOrEmpty(text) ||
                IsNewAnswerPlaceholder(text) ||
                _previousMessagesHiddenForCurrentAnswer)
            {
                return false;
            }

            var currentText = GetTextMessageRawText(message.Child);
            return currentText is null || string.IsNullOrEmpty(currentText) || IsNewAnswerPlaceholder(currentText);
        }

        /// <summary>
        /// Returns the pending flag and clears it, so only one teleprompter update per answer
        /// starts a new text.
        /// </summary>
        private bool TakeTeleprompterStartPending()
        {
            var result = _teleprompterStartPending;
            _teleprompterStartPending = false;
            return result;
        }

        /// <summary>
        /// Finds the raw text behind a bubble's content. Specific view types come first, then the
        /// walk descends through Border children and ContentControl content; a plain string is
        /// returned as it is. Unknown controls give null.
        /// </summary>
        private static string? GetTextMessageRawText(Control? control)
        {
            return control switch
            {
                TextBlock textBlock => MarkdownTextBlockFormatter.GetRawText(textBlock),
                MarkdownChatMessageView markdownView => markdownView.RawText,
                CodeBlockView codeView => codeView.RawText,
                UmlDiagramBlockView diagramView => diagramView.RawText,
                Border border => GetTextMessageRawText(border.Child),
                ContentControl { Content: Control nestedControl } => GetTextMessageRawText(nestedControl),
                ContentControl { Content: string plainText } => plainText,
                _ => null
            };
        }

        /// <summary>
        /// Hides every child before the given bubble, system bubbles included, then scrolls it to
        /// the top. Does nothing when the bubble is null or not in the panel.
        /// </summary>
        private void HidePreviousMessages(Border? currentMessage)
        {
            if (currentMessage is null)
            {
                return;
            }

            UiSafe.Do(_messagesPanel, action: () =>
            {
                var index = _messagesPanel.Children.IndexOf(currentMessage);
                if (index < 0)
                {
                    return;
                }

                for (var i = 0; i < index; i++)
                {
                    _messagesPanel.Children[i].IsVisible = false;
                }

                ScrollMessageSoon(currentMessage, top: true);
            });
        }

        /// <summary>
        /// Adds a page and makes it the active one. Selection normally jumps to it, but in FROM_TOP
        /// an automatic request leaves an older selected page in view. For example, with 3 pages
        /// and page index 1 selected, the new page index 3 is added while the selection stays 1.
        /// </summary>
        private void BeginAnswerPage(bool automaticRequest)
        {
            NormalizeSelectedAnswerPageIndex();

            var keepSelectedPage = ShouldKeepSelectedPageForNewAnswer(automaticRequest);
            var page = new AnswerPage(automaticRequest);
            _answerPages.Add(page);
            _activeAnswerPage = page;
            if (!keepSelectedPage)
            {
                _selectedAnswerPageIndex = _answerPages.Count - 1;
            }

            NotifyAnswerPageNavigationChanged();
        }

        /// <summary>
        /// Computed before the new page is added. When the latest page is selected, even an
        /// automatic answer moves the selection forward.
        /// </summary>
        private bool ShouldKeepSelectedPageForNewAnswer(bool automaticRequest)
        {
            return IsFromTopMode() &&
                   automaticRequest &&
                   _answerPages.Count > 0 &&
                   _selectedAnswerPageIndex >= 0 &&
                   _selectedAnswerPageIndex < _answerPages.Count - 1;
        }

        /// <summary>
        /// Only assistant bubbles join a page, and only while a page is active. In FROM_TOP a
        /// bubble whose page is not selected is hidden at once.
        /// </summary>
        private void RegisterAnswerPageMessage(Border message, ChatRole chatRole)
        {
            if (chatRole != ChatRole.ASSISTANT || _activeAnswerPage is null)
            {
                return;
            }

            if (!_activeAnswerPage.Messages.Contains(message))
            {
                _activeAnswerPage.Messages.Add(message);
            }

            if (IsFromTopMode() && !IsActiveAnswerPageSelected())
            {
                message.IsVisible = false;
            }

            NotifyAnswerPageNavigationChanged();
        }

        /// <summary>
        /// Removes the bubble from the first page holding it. An emptied page that is still active
        /// stays, because its answer may still be streaming. Any other emptied page is dropped and
        /// the selection shifts. For example, with pages A, B, C and C selected, removing B keeps C
        /// selected at index 1.
        /// </summary>
        private void RemoveAnswerPageMessage(Border message)
        {
            for (var pageIndex = 0; pageIndex < _answerPages.Count; pageIndex++)
            {
                var page = _answerPages[pageIndex];
                if (!page.Messages.Remove(message))
                {
                    continue;
                }

                if (page.Messages.Count == 0)
                {
                    if (ReferenceEquals(_activeAnswerPage, page))
                    {
                        NotifyAnswerPageNavigationChanged();
                        return;
                    }

                    _answerPages.RemoveAt(pageIndex);
                    if (_selectedAnswerPageIndex > pageIndex)
                    {
                        _selectedAnswerPageIndex--;
                    }
                    else if (_selectedAnswerPageIndex == pageIndex)
                    {
                        // Removing the selected page selects the page that moved into its place,
                        // or the new last page. For example, removing index 2 of 3 selects index
                        // 1.
                        _selectedAnswerPageIndex = Math.Min(pageIndex, _answerPages.Count - 1);
                    }
                }

                NormalizeSelectedAnswerPageIndex();
                if (IsFromTopMode() && _selectedAnswerPageIndex >= 0)
                {
                    ShowAnswerPageCore(_selectedAnswerPageIndex, scroll: false);
                }

                NotifyAnswerPageNavigationChanged();
                return;
            }
        }

        /// <summary>
        /// Drops the active page only when no bubble joined it. The selection is shifted by the
        /// same rule as RemoveAnswerPageMessage. ShowAnswerPageCore raises the change itself, so
        /// the notify call is only needed on the other path.
        /// </summary>
        private void RemoveEmptyActiveAnswerPage()
        {
            var page = _activeAnswerPage;
            if (page is null || page.Messages.Count > 0)
            {
                return;
            }

            var pageIndex = _answerPages.IndexOf(page);
            _activeAnswerPage = null;
            if (pageIndex < 0)
            {
                NotifyAnswerPageNavigationChanged();
                return;
            }

            _answerPages.RemoveAt(pageIndex);

            if (_selectedAnswerPageIndex > pageIndex)
            {
                _selectedAnswerPageIndex--;
            }
            else if (_selectedAnswerPageIndex == pageIndex)
            {
                _selectedAnswerPageIndex = Math.Min(pageIndex, _answerPages.Count - 1);
            }

            NormalizeSelectedAnswerPageIndex();
            if (IsFromTopMode() && _selectedAnswerPageIndex >= 0)
            {
                ShowAnswerPageCore(_selectedAnswerPageIndex, scroll: false);
            }
            else
            {
                NotifyAnswerPageNavigationChanged();
            }
        }

        /// <summary>
        /// Moves one page back or forward, clamped to the list. From index 0, going back clamps to
        /// 0, so only the navigation state is refreshed.
        /// </summary>
        private void NavigateAnswerPage(int direction)
        {
            if (!IsFromTopMode())
            {
                return;
            }

            NormalizeSelectedAnswerPageIndex();
            if (_selectedAnswerPageIndex < 0 || _answerPages.Count == 0)
            {
                NotifyAnswerPageNavigationChanged();
                return;
            }

            var targetIndex = Math.Clamp(_selectedAnswerPageIndex + direction, 0, _answerPages.Count - 1);
            if (targetIndex == _selectedAnswerPageIndex)
            {
                NotifyAnswerPageNavigationChanged();
                return;
            }

            ShowAnswerPageCore(targetIndex, scroll: true);
        }

        /// <summary>
        /// Shows the newest page without changing the display mode. With no pages, only listeners
        /// are notified.
        /// </summary>
        private void ShowLatestAnswerPage(bool scroll)
        {
            UiSafe.Do(_messagesPanel, () =>
            {
                NormalizeSelectedAnswerPageIndex();
                if (_answerPages.Count == 0)
                {
                    NotifyAnswerPageNavigationChanged();
                    return;
                }

                ShowAnswerPageCore(_answerPages.Count - 1, scroll);
            });
        }

        /// <summary>
        /// Hides every child, system bubbles included, then shows the page's bubbles that are still
        /// in the panel. An out-of-range index only normalizes the selection. The hidden-once flag
        /// is set when the shown page is the active one, so further chunks of that answer do not
        /// hide again.
        /// </summary>
        private void ShowAnswerPageCore(int pageIndex, bool scroll)
        {
            if (pageIndex < 0 || pageIndex >= _answerPages.Count)
            {
                NormalizeSelectedAnswerPageIndex();
                NotifyAnswerPageNavigationChanged();
                return;
            }

            _selectedAnswerPageIndex = pageIndex;

            foreach (var child in _messagesPanel.Children)
            {
                child.IsVisible = false;
            }

            var page = _answerPages[pageIndex];
            Border? firstVisibleMessage = null;
            foreach (var message in page.Messages)
            {
                if (!_messagesPanel.Children.Contains(message))
                {
                    continue;
                }

                message.IsVisible = true;
                firstVisibleMessage ??= message;
            }

            _previousMessagesHiddenForCurrentAnswer = IsActiveAnswerPageSelected();
            NotifyAnswerPageNavigationChanged();

            if (scroll && firstVisibleMessage is not null)
            {
                ScrollMessageSoon(firstVisibleMessage, top: true);
            }
        }

        /// <summary>
        /// Puts an out-of-range selection on the last page, so -1 with 4 pages becomes 3, and sets
        /// -1 when there are no pages.
        /// </summary>
        private void NormalizeSelectedAnswerPageIndex()
        {
            if (_answerPages.Count == 0)
            {
                _selectedAnswerPageIndex = -1;
                return;
            }

            if (_selectedAnswerPageIndex < 0 || _selectedAnswerPageIndex >= _answerPages.Count)
            {
                _selectedAnswerPageIndex = _answerPages.Count - 1;
            }
        }

        /// <summary>
        /// Returns true when there is no active page, or when the active page is no longer listed,
        /// so new answers are then shown rather than hidden.
        /// </summary>
        private bool IsActiveAnswerPageSelected()
        {
            if (_activeAnswerPage is null)
            {
                return true;
            }

            var activeIndex = _answerPages.IndexOf(_activeAnswerPage);
            return activeIndex < 0 || activeIndex == _selectedAnswerPageIndex;
        }

        /// <summary>
        /// Buttons work only in FROM_TOP. Going forward is possible before the last page. The
        /// automatic flag is set only when a later page exists and the newest page came from an
        /// automatic request. The page number is 1-based, so index 2 of 5 pages shows 3 of 5.
        /// </summary>
        private AnswerPageNavigationState GetAnswerPageNavigationStateCore()
        {
            NormalizeSelectedAnswerPageIndex();

            var fromTop = IsFromTopMode();
            var canGoPrevious = fromTop && _selectedAnswerPageIndex > 0;
            var canGoNext = fromTop &&
                            _selectedAnswerPageIndex >= 0 &&
                            _selectedAnswerPageIndex < _answerPages.Count - 1;
            var latestIsAutomatic = canGoNext &&
                                    _answerPages.Count > 0 &&
                                    _answerPages[^1].IsAutomaticRequest;
            var displayPageNumber = _selectedAnswerPageIndex >= 0 ? _selectedAnswerPageIndex + 1 : 0;

            return new AnswerPageNavigationState(
                fromTop,
                canGoPrevious,
                canGoNext,
                latestIsAutomatic,
                displayPageNumber,
                _answerPages.Count);
        }

        private void NotifyAnswerPageNavigationChanged()
        {
            AnswerPageNavigationChanged?.Invoke();
        }

        private bool IsActiveAnswerPageAutomatic()
        {
            return _activeAnswerPage?.IsAutomaticRequest ?? false;
        }

        /// <summary>
        /// Nothing scrolls while the user has paused auto-scroll, or when the new bubble should not
        /// be positioned.
        /// </summary>
        private void ScrollAfterMessageAdded(Border message, ChatRole chatRole, bool shouldAutoPositionNewMessage)
        {
            if (!ShouldAutoScroll())
            {
                return;
            }

            if (!shouldAutoPositionNewMessage)
            {
                return;
            }

            ScrollMessageSoon(GetScrollAnchor(message, chatRole));
        }

        /// <summary>
        /// In FROM_TOP an assistant bubble is never positioned here, because paging handles it.
        /// Elsewhere assistant bubbles always are. Other roles are positioned only when no answer
        /// is streaming and the view was at the end.
        /// </summary>
        private bool ShouldAutoPositionNewMessage(ChatRole chatRole, bool wasScrolledToEnd)
        {
            if (_config.ChatDisplayDirection == ChatDisplayDirection.FROM_TOP && chatRole == ChatRole.ASSISTANT)
            {
                return false;
            }

            return chatRole is ChatRole.ASSISTANT ||
                   (_activeAnswerReceivers == 0 && wasScrolledToEnd);
        }

        /// <summary>
        /// Only user-side bubbles change the tracked bubble. One placed while not following clears
        /// it, so later growth does not pull the view down.
        /// </summary>
        private void TrackBottomFollowUserMessage(Border message, ChatRole chatRole, bool shouldAutoPositionNewMessage)
        {
            if (!ChatRoleHelper.IsUserSide(chatRole))
            {
                return;
            }

            _bottomFollowUserMessage = shouldAutoPositionNewMessage ? message : null;
        }

        /// <summary>
        /// True only for user-side updates while no answer streams and auto-scroll runs. In
        /// FROM_TOP the view must already have been at the end. Otherwise the bubble must be the
        /// tracked one, or the view must be at the end now.
        /// </summary>
        private bool ShouldKeepUpdatedUserMessageAtBottom(Border message, ChatRole chatRole, bool wasScrolledToEnd)
        {
            if (!ChatRoleHelper.IsUserSide(chatRole) || _activeAnswerReceivers > 0 || !ShouldAutoScroll())
            {
                return false;
            }

            if (_config.ChatDisplayDirection == ChatDisplayDirection.FROM_TOP && !wasScrolledToEnd)
            {
                return false;
            }

            return ReferenceEquals(message, _bottomFollowUserMessage) ||
                   _scrollPositionController.IsScrolledToEnd();
        }

        /// <summary>
        /// In AUTO direction without AutoScrollToEnd, assistant updates scroll to the answer's
        /// first bubble so its start stays in view. This applies only while that bubble is still in
        /// the panel.
        /// </summary>
        private Control GetScrollAnchor(Control message, ChatRole chatRole)
        {
            if (chatRole is ChatRole.ASSISTANT &&
                ShouldAnchorAnswerStart() &&
                _currentAnswerGroupFirst is not null &&
                _messagesPanel.Children.Contains(_currentAnswerGroupFirst))
            {
                return _currentAnswerGroupFirst;
            }

            return message;
        }

        private bool ShouldAnchorAnswerStart()
        {
            return _config.ChatDisplayDirection == ChatDisplayDirection.AUTO &&
                   !ShouldAutoScrollToEnd();
        }

        private bool ShouldAutoScrollToEnd()
        {
            return _config.AutoScrollToEnd;
        }

        /// <summary>
        /// ALL_LEFT puts every bubble left. INTERVIEWER_LEFT puts user-side and translation bubbles
        /// left and assistant bubbles right. INTERVIEWER_RIGHT puts only assistant bubbles left.
        /// </summary>
        private bool ShouldPlaceLeft(ChatRole role)
        {
            return _config.ChatMessagePosition == ChatMessagePosition.ALL_LEFT
                   || (_config.ChatMessagePosition == ChatMessagePosition.INTERVIEWER_LEFT &&
                       (ChatRoleHelper.IsUserSide(role) || role == ChatRole.TRANSLATE))
                   || (_config.ChatMessagePosition == ChatMessagePosition.INTERVIEWER_RIGHT &&
                       role == ChatRole.ASSISTANT);
        }

        /// <summary>
        /// Each role has its own enable switch and colour; CANDIDATE means microphone speech and
        /// other roles use the voice settings. A disabled background is transparent, and an
        /// unparsable colour falls back to one default shared by all roles.
        /// </summary>
        internal IBrush GetBackgroundBrush(ChatRole role)
        {
            var enabled = role switch
            {
                ChatRole.ASSISTANT => _config.AiResponseBackgroundEnabled,
                ChatRole.TRANSLATE => _config.TranslationMessageBackgroundEnabled,
                ChatRole.CANDIDATE => _config.MicrophoneVoiceMessageBackgroundEnabled,
                _ => _config.VoiceMessageBackgroundEnabled
            };

            if (!enabled)
            {
                return Brushes.Transparent;
            }

            var color = role switch
            {
                ChatRole.ASSISTANT => _config.AiResponseBackgroundColor,
                ChatRole.TRANSLATE => _config.TranslationMessageBackgroundColor,
                ChatRole.CANDIDATE => _config.MicrophoneVoiceMessageBackgroundColor,
                _ => _config.VoiceMessageBackgroundColor
            };

            var fallback = "#FFE9C8";
            return CreateBrush(color, fallback);
        }

        /// <summary>
        /// Unlike backgrounds, each role has its own fallback text colour when the configured one
        /// does not parse.
        /// </summary>
        private IBrush GetForegroundBrush(ChatRole role)
        {
            var color = role switch
            {
                ChatRole.ASSISTANT => _config.AiResponseTextColor,
                ChatRole.TRANSLATE => _config.TranslationMessageTextColor,
                ChatRole.CANDIDATE => _config.MicrophoneVoiceMessageTextColor,
                _ => _config.VoiceMessageTextColor,
            };
            var fallback = role switch
            {
                ChatRole.ASSISTANT => "#FFFFFF",
                ChatRole.TRANSLATE => "#8CFFD1",
                ChatRole.CANDIDATE => "#FFC993",
                _ => "#FFC993",
            };

            return CreateBrush(color, fallback);
        }

        internal IBrush GetSystemBackground(SystemMessageType type)
        {
            if (!_config.SystemMessageBackgroundEnabled)
            {
                return Brushes.Transparent;
            }

            return CreateBrush(_config.SystemMessageBackgroundColor, "#091A22");
        }

        private IBrush GetSystemForeground(SystemMessageType type)
        {
            return CreateBrush(
                _config.SystemMessageTextColor,
                "#9DEEE0");
        }

        /// <summary>
        /// Tries the given colour, then the fallback, and uses white when both fail to parse. Each
        /// call builds a new brush.
        /// </summary>
        private static IBrush CreateBrush(string color, string fallback)
        {
            if (!global::Avalonia.Media.Color.TryParse(color, out var parsed))
            {
                return global::Avalonia.Media.Color.TryParse(fallback, out var fallbackColor)
                    ? new SolidColorBrush(fallbackColor)
                    : Brushes.White;
            }

            return new SolidColorBrush(parsed);
        }

        /// <summary>
        /// Walks a bubble's content tree and applies the size to every text-bearing control. The
        /// Border-with-TextBlock case comes before the generic Border case so text bubbles also get
        /// their minimum height refreshed, for example 24 for size 16.
        /// </summary>
        private static void ApplyFontSizeToControl(Control? control, double fontSize)
        {
            switch (control)
            {
                case null:
                    return;
                case CodeBlockView codeBlockView:
                    codeBlockView.UpdateFontSize(fontSize);
                    break;
                case UmlDiagramBlockView diagramBlockView:
                    diagramBlockView.UpdateFontSize(fontSize);
                    break;
                case MarkdownChatMessageView markdownMessageView:
                    markdownMessageView.UpdateFontSize(fontSize);
                    break;
                case TextBlock textBlock:
                    textBlock.FontSize = fontSize;
                    break;
                case Border { Child: TextBlock } textBorder:
                    control.MinHeight = fontSize * 1.5;

                    ApplyFontSizeToControl(textBorder.Child, fontSize);
                    break;
                case Border border:
                    ApplyFontSizeToControl(border.Child, fontSize);
                    break;
                case Panel panel:
                    foreach (var nestedChild in panel.Children)
                    {
                        ApplyFontSizeToControl(nestedChild, fontSize);
                    }
                    break;
                case ContentControl { Content: Control contentControl }:
                    ApplyFontSizeToControl(contentControl, fontSize);
                    break;
            }
        }

        /// <summary>
        /// Code and diagram views are left as they are and keep their own font. Markdown views and
        /// text blocks get the new family.
        /// </summary>
        private static void ApplyFontFamilyToControl(Control? control, string fontFamily)
        {
            switch (control)
            {
                case null:
                case CodeBlockView:
                case UmlDiagramBlockView:
                    return;
                case MarkdownChatMessageView markdownMessageView:
                    markdownMessageView.UpdateFontFamily(fontFamily);
                    break;
                case TextBlock textBlock:
                    textBlock.FontFamily = CreateFontFamily(fontFamily);
                    break;
                case Border border:
                    ApplyFontFamilyToControl(border.Child, fontFamily);
                    break;
                case Panel panel:
                    foreach (var nestedChild in panel.Children)
                    {
                        ApplyFontFamilyToControl(nestedChild, fontFamily);
                    }
                    break;
                case ContentControl { Content: Control contentControl }:
                    ApplyFontFamilyToControl(contentControl, fontFamily);
                    break;
            }
        }

        private FontFamily GetConfiguredFontFamily()
        {
            return CreateFontFamily(_fontFamily);
        }

        private static FontFamily CreateFontFamily(string fontFamily)
        {
            return ApplicationFontFamilySettings.Create(fontFamily);
        }

        private static string NormalizeFontFamily(string? fontFamily)
        {
            return ApplicationFontFamilySettings.Normalize(fontFamily);
        }

        /// <summary>
        /// Only code and diagram views take the theme index. Borders, panels and content controls
        /// are descended into, and other controls are ignored.
        /// </summary>
        private static void ApplyThemeToControl(Control? control, int themeIndex)
        {
            switch (control)
            {
                case null:
                    return;
                case CodeBlockView codeBlockView:
                    codeBlockView.UpdateTheme(themeIndex);
                    break;
                case UmlDiagramBlockView diagramBlockView:
                    diagramBlockView.UpdateTheme(themeIndex);
                    break;
                case Border border:
                    ApplyThemeToControl(border.Child, themeIndex);
                    break;
                case Panel panel:
                    foreach (var nestedChild in panel.Children)
                    {
                        ApplyThemeToControl(nestedChild, themeIndex);
                    }
                    break;
                case ContentControl { Content: Control contentControl }:
                    ApplyThemeToControl(contentControl, themeIndex);
                    break;
            }
        }

        /// <summary>
        /// From another thread the work is posted at Loaded priority. On the UI thread it runs
        /// directly and posts the actual scroll itself, so layout of new content comes first.
        /// </summary>
        private void ScrollMessageSoon(Control? message, bool top = false)
        {
            if (message is null)
            {
                return;
            }

            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(() => ScrollMessageSoonOnUiThread(message, top), DispatcherPriority.Loaded);
                return;
            }

            ScrollMessageSoonOnUiThread(message, top);
        }

        /// <summary>
        /// The pause check is repeated inside the posted work because the user may scroll between
        /// posting and running. With AutoScrollToEnd on and top not requested, the view goes to the
        /// bottom. Otherwise the bubble's top is placed at the configured fraction of the viewport.
        /// For example, a bubble at Y 2000 with a 600-high viewport and ratio 0.3 gives 1820,
        /// clamped to between 0 and the maximum offset. Any exception inside the posted work is
        /// discarded.
        /// </summary>
        private void ScrollMessageSoonOnUiThread(Control message, bool top)
        {
            if (_scrollPositionController.IsAutoScrollPaused)
            {
                return;
            }

            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    if (_scrollPositionController.IsAutoScrollPaused)
                    {
                        return;
                    }

                    _messagesPanel.InvalidateMeasure();
                    _scrollViewer.InvalidateMeasure();

                    if (ShouldAutoScrollToEnd() && !top)
                    {
                        _scrollPositionController.SetScrollOffset(new Vector(_scrollViewer.Offset.X, _scrollPositionController.GetMaxScrollY()));
                    }
                    else
                    {
                        var viewportHeight = Math.Max(1, _scrollViewer.Viewport.Height);
                        var maxY = _scrollPositionController.GetMaxScrollY();
                        var ratio = top ? 0 : Math.Clamp(_config.ScreenCenterRatio, 0, 1);
                        var targetY = Math.Clamp(message.Bounds.Y - (viewportHeight * ratio), 0, maxY);
                        _scrollPositionController.SetScrollOffset(new Vector(_scrollViewer.Offset.X, targetY));
                    }
                }
                catch
                {
                }
            }, DispatcherPriority.Loaded);
        }

        /// <summary>
        /// force scrolls even while auto-scroll is paused. resumeAutoScroll restarts following both
        /// before posting and again when the posted work runs.
        /// </summary>
        private void ScrollToEndSoon(bool force = false, bool resumeAutoScroll = false)
        {
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(() => ScrollToEndSoonOnUiThread(force, resumeAutoScroll), DispatcherPriority.Loaded);
                return;
            }

            ScrollToEndSoonOnUiThread(force, resumeAutoScroll);
        }

        private void ScrollToEndSoonOnUiThread(bool force, bool resumeAutoScroll)
        {
            if (!force && _scrollPositionController.IsAutoScrollPaused)
            {
                return;
            }

            if (resumeAutoScroll)
            {
                _scrollPositionController.ResumeAutoScroll(scrollToEnd: true);
            }

            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    if (!force && _scrollPositionController.IsAutoScrollPaused)
                    {
                        return;
                    }

                    if (resumeAutoScroll)
                    {
                        _scrollPositionController.ResumeAutoScroll(scrollToEnd: true);
                    }

                    _messagesPanel.InvalidateMeasure();
                    _scrollViewer.InvalidateMeasure();
                    _scrollPositionController.SetScrollOffset(new Vector(_scrollViewer.Offset.X, _scrollPositionController.GetMaxScrollY()));
                }
                catch
                {
                }
            }, DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Bubbles of one answer request, kept in the order they were added. Whether the request
        /// was automatic is fixed at creation and affects hiding, selection and the navigation
        /// state.
        /// </summary>
        private sealed class AnswerPage
        {
            public AnswerPage(bool isAutomaticRequest)
            {
                IsAutomaticRequest = isAutomaticRequest;
            }

            public bool IsAutomaticRequest { get; }

            public List<Border> Messages { get; } = new();
        }
    }
}
