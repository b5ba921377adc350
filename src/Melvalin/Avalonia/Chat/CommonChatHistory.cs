/*
 * Keeps the in-memory chat transcript of the current session and derives from it the message lists
 * sent as model history, the latest user text, and the batches appended to a daily history file.
 * Callers add messages and keep the returned index to update, delete or read them later.
 * ClearContext moves a cutoff so later history requests ignore older entries, while Reset moves
 * surviving messages into a pending list and starts an empty transcript. SaveChatHistory flushes
 * that pending list to disk, and a set of already written messages keeps repeated saves from
 * writing the same lines again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Chat
{
    internal sealed class CommonChatHistory
    {
        /// <summary>
        /// Length in characters that counts as one full unit of budget in weighted selection;
        /// longer messages still weigh only 1.
        /// </summary>
        private const int MessageLengthUnit = 150;
        /// <summary>
        /// Floor weight, so very short or empty messages still use up budget: with a budget of 5,
        /// at most 50 tiny messages are taken.
        /// </summary>
        private const double MinMessageWeight = 0.1;

        /// <summary>
        /// Current transcript. Positions in it are the indices returned by Add and accepted by
        /// Update, MarkDeleted and GetMessageByIndex; Reset clears the list.
        /// </summary>
        private readonly List<ChatMessage> _history = new();
        /// <summary>
        /// Messages waiting to be written by SaveChatHistory. Reset and SaveChatHistory itself fill
        /// it, and it is emptied when a save finds nothing new or finishes writing.
        /// </summary>
        private readonly List<ChatMessage> _persistent = new();
        /// <summary>
        /// Messages already written to disk. SaveChatHistory copies the live transcript into the
        /// pending list without clearing it, so the same objects come back on the next save and are
        /// skipped through this set.
        /// </summary>
        private readonly HashSet<ChatMessage> _saved = new();
        /// <summary>
        /// Position in the transcript where model context starts. ClearContext sets it to the
        /// position of its marker message, and Reset sets it back to 0.
        /// </summary>
        private int _contextCutoffIndex;

        public IReadOnlyList<ChatMessage> History => _history;
        public int LastIndex => _history.Count - 1;

        public int Add(string text, ChatRole role) {
            _history.Add(new ChatMessage(text, role));
            return _history.Count - 1;
        }

        /// <summary>
        /// Screenshot entries carry empty text and the interviewer role. They are left out of model
        /// history and text lookups, and are written to the file as a markdown reference. The path
        /// is stored as an absolute path.
        /// </summary>
        public void AddScreenshotReference(string filePath, DateTime? createdAt = null) {
            if (string.IsNullOrWhiteSpace(filePath)) {
                return;
            }

            _history.Add(new ChatMessage(string.Empty, ChatRole.INTERVIEWER, createdAt) {
                LocalScreenshotPath = Path.GetFullPath(filePath)
            });
        }

        /// <summary>
        /// Indices outside the current transcript are ignored silently, as in MarkDeleted.
        /// </summary>
        public void Update(int index, string text) {
            if (index >= 0 && index < _history.Count) {
                _history[index].Text = text;
            }
        }

        /// <summary>
        /// Deletion only sets a flag, so the entry keeps its position and other stored indices
        /// still point at the same messages.
        /// </summary>
        public void MarkDeleted(int index) {
            if (index >= 0 && index < _history.Count) {
                _history[index].IsDeleted = true;
            }
        }

        /// <summary>
        /// Only flagged deletions are dropped here; placeholders not yet flagged move along, and
        /// SaveChatHistory flags them in the pending list before writing.
        /// </summary>
        public void Reset() {
            _persistent.AddRange(_history.Where(x => !x.IsDeleted));
            _history.Clear();
            _contextCutoffIndex = 0;
        }

        /// <summary>
        /// Returns history from the cutoff up to, but not including, index: cutoff 3 and index 7
        /// give positions 3 to 6 before filtering. An index at or before the cutoff yields an empty
        /// list. Translation entries and screenshots are removed here; deleted entries and the
        /// cutoff marker are removed later in SelectHistory.
        /// </summary>
        public List<ChatHistoryMessage> GetHistoryBefore(int index, int maxCount) {
            MarkPlaceholderMessagesAsDeleted();

            if (index <= _contextCutoffIndex || maxCount <= 0) {
                return new List<ChatHistoryMessage>();
            }

            var messages = _history
                .Skip(_contextCutoffIndex)
                .Take(index - _contextCutoffIndex)
                .Where(x => x.Role != ChatRole.TRANSLATE && !x.IsScreenshotReference)
                .ToList();

            return SelectHistory(messages, maxCount);
        }

        /// <summary>
        /// Same selection as GetHistoryBefore, but it runs to the end of the transcript.
        /// </summary>
        public List<ChatHistoryMessage> GetLastChatHistory(int maxCount) {
            MarkPlaceholderMessagesAsDeleted();

            if (maxCount <= 0)
            {
                return new List<ChatHistoryMessage>();
            }

            var currentHistory = _history.Skip(_contextCutoffIndex)
                .Where(x => x.Role != ChatRole.TRANSLATE && !x.IsScreenshotReference)
                .ToList();
            return SelectHistory(currentHistory, maxCount);
        }

        public string GetMessageByIndex(int index) {
            if (index < 0 || index >= _history.Count) {
                return string.Empty;
            }

            return _history[index].Text;
        }

        /// <summary>
        /// Unlike the history methods, this ignores the cutoff and keeps translation entries. The
        /// result may therefore be a translation or the context-clear marker itself, and it is null
        /// when nothing remains.
        /// </summary>
        public ChatHistoryMessage GetLastMessageIncludingTranslate() {
            MarkPlaceholderMessagesAsDeleted();
            var msg = _history.LastOrDefault(x => !x.IsDeleted && !x.IsScreenshotReference);
            if (msg != null) {
                return new ChatHistoryMessage { Role = msg.Role, Content = msg.Text };
            }
            return null;
        }

        /// <summary>
        /// Searches pending messages first and then the live transcript. After a Reset, the last
        /// user-side text of the previous session is still found until a save empties the pending
        /// list.
        /// </summary>
        public string GetFirstUserTextFromEnd() {
            MarkPlaceholderMessagesAsDeleted(_persistent);
            MarkPlaceholderMessagesAsDeleted(_history);
            var messages = new List<ChatMessage>();
            messages.AddRange(_persistent.Where(x => !x.IsDeleted && !x.IsScreenshotReference));
            messages.AddRange(_history.Where(x => !x.IsDeleted && !x.IsScreenshotReference));

            for (var i = messages.Count - 1; i >= 0; i--) {
                var message = messages[i];
                if (ChatRoleHelper.IsUserSide(message.Role) && !string.IsNullOrWhiteSpace(message.Text)) {
                    return message.Text;
                }
            }

            return null;
        }

        /// <summary>
        /// Collects the trailing run of user-side texts after the last assistant or translation
        /// entry, in chronological order: for assistant, U1, U2 it returns U1, U2. The context
        /// marker has the assistant role, so it also ends the run. Errors are logged, and whatever
        /// was gathered so far is returned.
        /// </summary>
        public List<string> GetUserHistoryForTranslation() {
            var result = new List<string>();
            try {
                MarkPlaceholderMessagesAsDeleted(_persistent);
                MarkPlaceholderMessagesAsDeleted(_history);
                var messages = new List<ChatMessage>();
                messages.AddRange(_persistent.Where(x => !x.IsDeleted && !x.IsScreenshotReference));
                messages.AddRange(_history.Where(x => !x.IsDeleted && !x.IsScreenshotReference));

                for (var i = messages.Count - 1; i >= 0; i--) {
                    var msg = messages[i];
                    if (msg.Role == ChatRole.ASSISTANT || msg.Role == ChatRole.TRANSLATE) break;

                    if (ChatRoleHelper.IsUserSide(msg.Role) && !string.IsNullOrWhiteSpace(msg.Text)) {
                        // Inserting at the front while walking backwards restores the original
                        // order.
                        result.Insert(0, msg.Text);
                    }
                }
            } catch (Exception ex) {
                LogHelper.Log("Error getting chat history for translation: " + ex);
            }

            return result;
        }

        /// <summary>
        /// Ignores the context cutoff and returns trimmed text, or null when no non-blank message
        /// of that role exists.
        /// </summary>
        public string GetLastMessageTextByRole(ChatRole role) {
            MarkPlaceholderMessagesAsDeleted();

            for (var i = _history.Count - 1; i >= 0; i--) {
                var message = _history[i];
                if (!message.IsDeleted && !message.IsScreenshotReference && message.Role == role && !string.IsNullOrWhiteSpace(message.Text))
                {
                    return message.Text.Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the position of the latest user-side message that does not start with the fixed
        /// prefix (compared case-insensitively), or -1 when none exists. The context cutoff is not
        /// applied here.
        /// </summary>
        public int GetValidQuestionIndex() {
            for (var i = _history.Count - 1; i >= 0; i--) {
                var message = _history[i];
                if (ChatRoleHelper.IsUserSide(message.Role) && !message.IsDeleted && !message.IsScreenshotReference && !message.Text.StartsWith("Слушаю.", StringComparison.OrdinalIgnoreCase)) {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Appends to a file named after today's date, so several saves on one day add several
        /// session blocks. Each block has a start line with the earliest CreatedAt in the batch, an
        /// end line with the current time, a blank line, one line per message in CreatedAt order,
        /// and a closing blank line.
        /// </summary>
        public void SaveChatHistory() {
            try
            {
                // The live transcript is copied, not moved, which is why the already-written set
                // is needed.
                _persistent.AddRange(_history.Where(x => !x.IsDeleted));
                MarkPlaceholderMessagesAsDeleted(_persistent);

                UserDataPaths.CreateDirectory(UserDataPaths.ChatHistoryDirectory);
                var filePath = Path.Combine(UserDataPaths.ChatHistoryDirectory, DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
                var messagesForSave = _persistent
                    .Where(x => !x.IsDeleted && !_saved.Contains(x))
                    .OrderBy(x => x.CreatedAt)
                    .ToList();
                // Nothing new to write: the pending list is dropped without touching the file.
                if (messagesForSave.Count == 0) {
                    _persistent.Clear();
                    return;
                }

                using (var sw = new StreamWriter(filePath, true, Encoding.UTF8)) {
                    sw.WriteLine($"Старт сессии: {messagesForSave.Min(x => x.CreatedAt):yyyy-MM-dd HH:mm:ss}");
                    sw.WriteLine($"Окончание сессии: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                    sw.WriteLine();

                    foreach (var message in messagesForSave)
                    {
                        if (message.IsScreenshotReference)
                        {
                            sw.WriteLine($"{message.CreatedAt:yyyy-MM-dd HH:mm:ss} {SessionScreenshotReference.CreateLocalMarkdown(message.LocalScreenshotPath)}");
                        }
                        else
                        {
                            sw.WriteLine($"{message.CreatedAt:yyyy-MM-dd HH:mm:ss} {ChatRoleHelper.GetHistoryRoleName(message.Role)}: {message.Text}");
                        }
                    }

                    sw.WriteLine();

                    // Messages are recorded as written, and the pending list is cleared, only
                    // after every line has been written. If writing throws, the exception is
                    // logged and the pending list is kept for the next save.
                    foreach (var message in messagesForSave) {
                        _saved.Add(message);
                    }

                    _persistent.Clear();
                }
            } catch (Exception ex) {
                LogHelper.Log("Ошибка сохранения истории чата: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// The cutoff is taken before the marker is added, so the marker's own position equals the
        /// cutoff. History selection drops the marker by its flag, while it still shows in the
        /// transcript. A blank argument falls back to the default constant.
        /// </summary>
        public void ClearContext(string message = null) {
            var text = string.IsNullOrWhiteSpace(message)
                ? Const.CONTEXT_CLEARED_MESSAGE
                : message;

            _contextCutoffIndex = _history.Count;
            _history.Add(new ChatMessage(text, ChatRole.ASSISTANT) {
                IsContextCutoffMarker = true
            });
        }

        private void MarkPlaceholderMessagesAsDeleted() {
            MarkPlaceholderMessagesAsDeleted(_history);
        }

        /// <summary>
        /// Flags only non-deleted assistant messages whose trimmed text equals one of three
        /// placeholder constants, ignoring case. The flag is never cleared.
        /// </summary>
        private static void MarkPlaceholderMessagesAsDeleted(IEnumerable<ChatMessage> messages) {
            foreach (var message in messages) {
                if (message.Role == ChatRole.ASSISTANT &&
                    !message.IsDeleted &&
                    IsPlaceholder(message.Text)) {
                    message.IsDeleted = true;
                }
            }
        }

        private static bool IsPlaceholder(string text) {
            if (string.IsNullOrWhiteSpace(text)) {
                return false;
            }

            var value = text.Trim();
            return string.Equals(value, Const.REQUEST_ANSWER_PLACEHOLDER, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(value, Const.REQUEST_ANSWER_THINKING_PLACEHOLDER, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(value, Const.REQUEST_SHOT_PLACEHOLDER, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// maxCount is a message count in simple mode and a weight budget in weighted mode.
        /// </summary>
        private static List<ChatHistoryMessage> SelectHistory(List<ChatMessage> messages, int maxCount) {
            if (!ShouldUseWeightedHistory()) {
                return TakeLastSimple(messages, maxCount);
            }

            return TakeLastWeighted(messages, maxCount);
        }

        /// <summary>
        /// Weighted selection is used only when a runtime config exists and selects the
        /// multi-language model in by-silence mode; a null config means simple mode.
        /// </summary>
        private static bool ShouldUseWeightedHistory() {
            var runtimeConfig = AppState.RuntimeConfig;
            return runtimeConfig != null &&
                   runtimeConfig.SttModel == SttModel.MULTI_LANG &&
                   runtimeConfig.MultiLangModelMode == MultilLangModelMode.BY_SILENCE;
        }

        /// <summary>
        /// Drops deleted entries, markers and screenshots, then keeps the last maxCount messages in
        /// their original order.
        /// </summary>
        private static List<ChatHistoryMessage> TakeLastSimple(List<ChatMessage> messages, int maxCount) {
            return messages
                .Where(x => !x.IsDeleted && !x.IsContextCutoffMarker && !x.IsScreenshotReference)
                .TakeLast(Math.Max(0, maxCount))
                .Select(x => new ChatHistoryMessage {
                    Role = x.Role,
                    Content = x.Text
                })
                .ToList();
        }

        /// <summary>
        /// Walks backwards adding each message's weight, and stops after the message that brings
        /// the total to maxCount, so that message is included. Example with maxCount 2 and
        /// newest-first lengths 30, 300, 75, 150: weights 0.2, 1, 0.5, 1 give totals 0.2, 1.2, 1.7,
        /// 2.7, so four messages are taken. If the budget is never reached, every remaining message
        /// is returned.
        /// </summary>
        private static List<ChatHistoryMessage> TakeLastWeighted(List<ChatMessage> messages, int maxCount) {
            if (messages.Count == 0 || maxCount <= 0) {
                return new List<ChatHistoryMessage>();
            }

            var sourceMessages = messages
                .Where(x => !x.IsDeleted && !x.IsContextCutoffMarker && !x.IsScreenshotReference)
                .ToList();
            var selectedReversed = new List<ChatMessage>();
            var totalWeight = 0.0;

            for (var i = sourceMessages.Count - 1; i >= 0; i--) {
                var message = sourceMessages[i];
                totalWeight += CalculateMessageWeight(message.Text?.Length ?? 0);
                selectedReversed.Add(message);

                if (totalWeight >= maxCount) {
                    break;
                }
            }

            // Restores oldest-first order for the caller.
            selectedReversed.Reverse();
            return selectedReversed.Select(x => new ChatHistoryMessage {
                Role = x.Role,
                Content = x.Text
            }).ToList();
        }

        /// <summary>
        /// Lengths above 150 weigh 1, and lengths 1 to 150 weigh length/150 but at least 0.1 (9
        /// characters give 0.06, raised to 0.1). Empty or null text weighs 0.1.
        /// </summary>
        private static double CalculateMessageWeight(int length) {
            if (length > MessageLengthUnit) {
                return 1;
            }

            if (length > 0) {
                return Math.Max(MinMessageWeight, length / 150.0);
            }

            return MinMessageWeight;
        }

    }

}
