using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using CyroBex.Interfaces;
using CyroBex.Models;
using CyroBex.Utils;
using System;
using System.Collections.Generic;

namespace CyroBex.Services;

/// <summary>
/// Shows the chat in a read-only TextEditor. Each message takes one document line, and _history[i]
/// pairs with _visual[i] by position.
/// </summary>
public class AvaloniaEditChatService : IChatService
{
    private readonly TextEditor _editor;
    private ChatBackgroundRenderer _bgRenderer;
    private readonly List<ChatMessage> _history = new();
    /// <summary>
    /// _visual is filled inside the deferred UI callback while _history is filled at once, so for a
    /// moment _visual can be shorter. IsValidIndex checks _history; the UI callbacks check _visual.
    /// </summary>
    private readonly List<ChatVisualEntry> _visual = new(); // одно сообщение = одна визуальная строка

    public AvaloniaEditChatService(TextEditor editor)
    {
        _editor = editor;
        _editor.IsReadOnly = true;
        _editor.WordWrap = true;

        if (_editor.Document == null)
        {
            _editor.Document = new TextDocument();
        }

        // The background renderer is bound to the document present now, so a later swap of
        // _editor.Document would not be seen by it.
        _bgRenderer = new ChatBackgroundRenderer(_editor.Document);
        _editor.TextArea.TextView.BackgroundRenderers.Add(_bgRenderer);
    }

    public int AddMessage(string text, ChatRole role = ChatRole.User)
    {
        Logger.Debug($"AvaloniaEditChatService: добавление сообщения (role={role}, длина={text.Length})");

        // The index is returned before the line is on screen. Callbacks queued by a caller that uses
        // it right away run after this UI callback.
        var index = AddHistoryEntry(text, role, isFinal: false);
        var msg = _history[index];

        var line = FormatLine(msg);

        UiSafe.DoAsync(() =>
        {
            _editor.AppendText(line + "\n");
            var document = _editor.Document;
            _editor.CaretOffset = document.TextLength;
            // After appending "line\n" the document ends with an empty line. Offset TextLength-1
            // points at the newline, so this resolves to the message's own line.
            var docLine = document.GetLineByOffset(Math.Max(0, document.TextLength - 1));

            var isDark = Avalonia.Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
            Avalonia.Media.SolidColorBrush brush = role switch
            {
                ChatRole.System => GetSystemMessageBrush(),
                ChatRole.SystemError => GetErrorMessageBrush(),
                ChatRole.AI => GetAiMessageBrush(isDark),
                _ => GetUserMessageBrush(isDark)
            };

            _bgRenderer?.SetLineBrush(docLine.LineNumber, brush);
            _visual.Add(new ChatVisualEntry
            {
                LineNumber = docLine.LineNumber,
                IsFinal = false,
                IsSystem = role == ChatRole.System || role == ChatRole.SystemError
            });
        });

        return index;
    }

    public int AddErrorMessage(string text)
    {
        return AddMessage(text, ChatRole.SystemError);
    }

    public void Clear()
    {
        Logger.Debug("AvaloniaEditChatService: очистка чата");
        _history.Clear();

        UiSafe.DoAsync(() =>
        {
            _visual.Clear();
            _editor.Text = string.Empty;
        });
    }

    public void UpdatePartial(int index, string text)
    {
        if (!IsValidIndex(index))
        {
            return;
        }

        UpdateHistoryEntry(index, text, isFinal: false);
        ReplaceVisualLine(index, FormatLine(_history[index]));
    }

    public void FinalizePartial(int index)
    {
        if (!IsValidIndex(index))
        {
            return;
        }

        // The history flag is set on the calling thread, while the visual IsFinal flag and the brush
        // change wait for the UI thread.
        UpdateHistoryEntry(index, _history[index].Text, isFinal: true);
        
        // Применяем фон AI сообщения для финализированной строки
        UiSafe.DoAsync(() =>
        {
            if (index >= _visual.Count)
            {
                return;
            }
            var visual = _visual[index];
            visual.IsFinal = true;
            var document = _editor.Document;
            var lineNumber = visual.LineNumber;
            
            if (lineNumber > 0 && lineNumber <= document.LineCount)
            {
                var isDark = Avalonia.Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
                // The finished line always gets the AI brush, whatever role the message had.
                _bgRenderer?.SetLineBrush(lineNumber, GetAiMessageBrush(isDark));
                _editor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
            }
        });
    }

    private bool IsValidIndex(int index)
    {
        return index >= 0 && index < _history.Count;
    }

    private int AddHistoryEntry(string text, ChatRole role, bool isFinal)
    {
        var entry = new ChatMessage
        {
            Text = text,
            Role = role,
            IsSystem = role == ChatRole.System || role == ChatRole.SystemError,
            IsFinal = isFinal
        };
        _history.Add(entry);
        return _history.Count - 1;
    }

    private void UpdateHistoryEntry(int index, string text, bool isFinal)
    {
        if (!IsValidIndex(index))
        {
            return;
        }

        _history[index].Text = text;
        _history[index].IsFinal = isFinal;
    }

    private void ReplaceVisualLine(int index, string newLine)
    {
        UiSafe.DoAsync(() =>
        {
            var document = _editor.Document;
            if (index >= _visual.Count)
            {
                return;
            }
            var visual = _visual[index];
            var lineNumber = visual.LineNumber;
            if (lineNumber > 0 && lineNumber <= document.LineCount)
            {
                var line = document.GetLineByNumber(lineNumber);
                // TotalLength includes the line break, and one "\n" is put back, so the line count
                // and the stored line numbers of other messages stay the same.
                document.Replace(line.Offset, line.TotalLength, newLine + "\n");
                _editor.CaretOffset = document.TextLength;
            }
        });
    }

    public IReadOnlyList<ChatMessage> GetHistory(bool onlyActive = true)
    {
        if (!onlyActive)
        {
            return _history.AsReadOnly();
        }

        // FindAll builds a new list, so the returned positions no longer match the indexes used by
        // the other methods after a deletion.
        return _history.FindAll(m => !m.IsDeleted).AsReadOnly();
    }

    public void DeleteMessage(int index)
    {
        if (!IsValidIndex(index))
        {
            return;
        }

        // This is a soft delete in history, but the document line is actually removed. Later lines
        // shift up by one, and their stored LineNumber values are shifted with them.
        _history[index].IsDeleted = true;

        UiSafe.DoAsync(() =>
        {
            if (index >= _visual.Count)
            {
                return;
            }
            var lineNumber = _visual[index].LineNumber;
            var doc = _editor.Document;
            if (lineNumber > 0 && lineNumber <= doc.LineCount)
            {
                try
                {
                    var docLine = doc.GetLineByNumber(lineNumber);
                    doc.Remove(docLine.Offset, docLine.TotalLength);
                    _visual[index].LineNumber = 0;
                    for (int i = index + 1; i < _visual.Count; i++)
                    {
                        if (_visual[i].LineNumber > lineNumber)
                        {
                            _visual[i].LineNumber--;
                        }
                    }
                    _bgRenderer?.SetLineBrush(doc.LineCount, null);
                    RefreshTheme();
                }
                catch
                {
                    // Игнорируем ошибки удаления (строка могла измениться)
                }
            }
        });
    }

    public void RefreshTheme()
    {
        var isDark = Avalonia.Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;

        UiSafe.DoAsync(() =>
        {
            if (_bgRenderer == null || _editor.Document == null)
            {
                return;
            }

            // Обновляем цвет фона для всех видимых сообщений в соответствии с текущей темой
            for (int i = 0; i < _visual.Count && i < _history.Count; i++)
            {
                var visual = _visual[i];
                if (visual.LineNumber > 0 && visual.LineNumber <= _editor.Document.LineCount)
                {
                    var message = _history[i];
                    Avalonia.Media.SolidColorBrush brush = visual.IsFinal ? GetAiMessageBrush(isDark) : message.Role switch
                    {
                        ChatRole.System => GetSystemMessageBrush(),
                        ChatRole.SystemError => GetErrorMessageBrush(),
                        ChatRole.AI => GetAiMessageBrush(isDark),
                        _ => GetUserMessageBrush(isDark)
                    };
                    _bgRenderer.SetLineBrush(visual.LineNumber, brush);
                }
            }

            // Обновляем отображение фона
            _editor.TextArea?.TextView?.InvalidateLayer(KnownLayer.Background);
        });
    }

    private static string FormatLine(ChatMessage msg)
    {
        // A message is one document line, so its line breaks are shown as spaces.
        var text = msg.Text.Replace("\r", " ").Replace("\n", " ");
        if (msg.Role == ChatRole.System || msg.Role == ChatRole.SystemError)
        {
            // Системные сообщения отображаются без timestamp
            // Centres the text in an assumed width of about 50 characters. A 20-character text
            // gets 25 - 10 = 15 spaces, and text of 50 or more characters gets none.
            var padding = Math.Max(0, 25 - (text.Length / 2)); // Центрирование для системных сообщений
            return new string(' ', padding) + text;
        }

        // Timestamps are shown to the second with no date.
        var ts = msg.Timestamp.ToString("HH:mm:ss");
        var role = msg.Role == ChatRole.AI ? "[AI] " : string.Empty;
        return $"[{ts}] {role}{text}";
    }

    private static Avalonia.Media.SolidColorBrush GetSystemMessageBrush()
    {
        var isDark = Avalonia.Application.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
        var color = isDark ? "#5BA3D6" : "#87CEEB"; // Светло-синий цвет
        return new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(color));
    }

    private static Avalonia.Media.SolidColorBrush GetErrorMessageBrush()
    {
        return new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#EF4444")); // Красный цвет ошибки
    }

    private static Avalonia.Media.SolidColorBrush GetAiMessageBrush(bool isDark)
    {
        return new Avalonia.Media.SolidColorBrush(
            Avalonia.Media.Color.Parse(isDark ? "#1E3A5F" : "#DDEBFF")); // Светло-синий для AI (более приглушённый)
    }

    private static Avalonia.Media.SolidColorBrush GetUserMessageBrush(bool isDark)
    {
        return new Avalonia.Media.SolidColorBrush(
            Avalonia.Media.Color.Parse(isDark ? "#374151" : "#E5E7EB"));
    }
}
