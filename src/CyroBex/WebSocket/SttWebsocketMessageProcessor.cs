/*
 * Reads text messages from the speech-to-text socket and turns them into chat updates and status
 * changes. Control markers are matched after trimming, mostly by exact equality. Some are ignored,
 * zero-balance markers post an error and stop recording, and the recognize marker updates the
 * status. Recognition results arrive as "type=..., alternatives=[...]" text. Partial results keep
 * rewriting one user chat line, tracked by _currentPartialIndex, until a final result closes it.
 * InitializeWebSocketClient creates one instance per connected client, so this index belongs to a
 * single session.
 */
using System;
using System.Text.Json;
using CyroBex.Utils;
using CyroBex.Interfaces;
using CyroBex.Models;
using CyroBex.ViewModels;

namespace CyroBex.WebSocket
{
    public class SttWebsocketMessageProcessor
    {
        private readonly IChatService _chat;
        private readonly MainWindowViewModel _viewModel;
        /// <summary>
        /// -1 means no chat line is open for the current utterance. Otherwise it holds the index
        /// returned by AddMessage until a final result resets it.
        /// </summary>
        private int _currentPartialIndex = -1;

        public SttWebsocketMessageProcessor(IChatService chat, MainWindowViewModel viewModel = null)
        {
            _chat = chat;
            _viewModel = viewModel;
        }

        /// <summary>
        /// Runs on the client's receive-loop task, so chat and view-model calls come from a
        /// background thread. Any exception is logged and affects only the current message. Unknown
        /// markers and unrecognised types have no effect.
        /// </summary>
        public void Process(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            try
            {
                // Детальное логирование всех входящих сообщений
                Logger.Debug($"WS входящее сообщение (raw): {message}");
                var trimmed = message.Trim();
                
                // Обработка системных сообщений
                if (trimmed == "[NO_SUBSCRIPTION]")
                {
                    return;
                }

                if (trimmed == "[NO_TEXT]")
                {
                    // Игнорируем сообщение о том, что речь не распознана
                    return;
                }

                // Сообщение о предупреждении о бездействии - просто игнорируем
                if (trimmed.Contains("[INACTIVITY_WARNING]"))
                {
                    return;
                }
                
                // Until the session's own balance check has passed, that check reports a zero
                // balance and cancels the start, so the refusal is shown once.
                if (trimmed is "[BALANCE_ZERO]" or "[ZERO_BALANCE]" && _viewModel?.IsBalanceChecked == false)
                {
                    // With no view model, the expression "_viewModel?.IsBalanceChecked == false"
                    // is not true, so the marker is not dropped here and the error below is shown.
                    return;
                }

                // Нулевой баланс: сообщаем об ошибке и останавливаем запись
                if (trimmed == "[BALANCE_ZERO]")
                {
                    // Both zero-balance markers take the same path: an error line, then
                    // StopRecordingIfActive if a view model was given.
                    _chat?.AddErrorMessage("Баланс равен 0");
                    _viewModel?.StopRecordingIfActive();
                    return;
                }
                
                if (trimmed == "[ZERO_BALANCE]")
                {
                    _chat?.AddErrorMessage("Баланс равен 0");
                    _viewModel?.StopRecordingIfActive();
                    return;
                }

                if (trimmed == "[START_RECOGNIZE]")
                {
                    // Показываем статус распознавания — в режиме MULTI_LANG_BY_PERIOD
                    if (_viewModel?.IsMultiLangByPeriodMode() == true)
                    {
                        _viewModel.ShowRecordingStatus("Идёт распознавание...");
                    }
                    return;
                }
                
                // Needs both markers in the message. For example, "type=PARTIAL,
                // alternatives=[hello world]" splits into "PARTIAL, " and "[hello world]", which
                // gives type PARTIAL and text "hello world" once commas, spaces and brackets are
                // trimmed. A message with fewer than two parts is ignored.
                if (trimmed.Contains("type=") && trimmed.Contains("alternatives="))
                {
                    // Формат: type=PARTIAL, alternatives=[текст...]
                    var parts = trimmed.Split(new[] { "type=", "alternatives=" }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2)
                    {
                        var type = parts[0].Trim().TrimEnd(',').Trim();
                        // Текст в квадратных скобках, возможно с переносами строк
                        var rawText = parts[1];
                        // Убираем ведущие/завершающие квадратные скобки и пробелы
                        var textContentTrimmed = (rawText.Trim().Trim('[', ']')) 
                            ?.Trim() ?? string.Empty;
                        
                        Logger.Debug($"WS распознано: type={type}, textLength={textContentTrimmed.Length}");
                        
                        // PARTIAL: обновляем существующее сообщение
                        if (string.Equals(type, "PARTIAL", StringComparison.OrdinalIgnoreCase))
                        {
                            // The first partial of an utterance adds a new user line and keeps its
                            // index. Later partials overwrite that line instead of adding more.
                            if (_currentPartialIndex < 0)
                            {
                                _currentPartialIndex = _chat.AddMessage(textContentTrimmed, ChatRole.User);
                            }
                            else
                            {
                                _chat.UpdatePartial(_currentPartialIndex, textContentTrimmed);
                            }
                            Logger.Debug($"WS обработано PARTIAL: index={_currentPartialIndex}");
                            return;
                        }
                        
                        // FINAL_REFINEMENT или FINAL_RECOGNIZE: обновляем непустой текст и финализируем сообщение
                        if (string.Equals(type, "FINAL_REFINEMENT", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(type, "FINAL_RECOGNIZE", StringComparison.OrdinalIgnoreCase))
                        {
                            // Empty final text leaves an open partial line unchanged, and adds
                            // nothing when no line is open. In either case the status is still
                            // reset below.
                            if (!string.IsNullOrWhiteSpace(textContentTrimmed))
                            {
                                if (_currentPartialIndex < 0)
                                {
                                    _currentPartialIndex = _chat.AddMessage(textContentTrimmed, ChatRole.User);
                                }
                                else
                                {
                                    _chat.UpdatePartial(_currentPartialIndex, textContentTrimmed);
                                }
                            }
                            
                            // Finalizing and resetting the index makes the next partial start a
                            // new chat line.
                            if (_currentPartialIndex >= 0)
                            {
                                _chat.FinalizePartial(_currentPartialIndex);
                                Logger.Debug($"WS обработано FINAL: index={_currentPartialIndex}");
                                _currentPartialIndex = -1; // Сбрасываем индекс после финализации
                            }

                            // Если работаем в режиме записи по отрезкам — после финального вывода
                            // возвращаем статус к "Записываем аудио..."
                            if (_viewModel?.IsMultiLangByPeriodMode() == true)
                            {
                                _viewModel.ShowRecordingStatus("Записываем аудио...");
                            }
                            return;
                        }

                        // FINISH_RECOGNIZE - когда бэкэнд закончил распознавание, возвращаемся к записи
                        if (string.Equals(type, "FINISH_RECOGNIZE", StringComparison.OrdinalIgnoreCase))
                        {
                            // Показываем статус "Записываем аудио..." после завершения распознавания
                            if (_viewModel?.IsMultiLangByPeriodMode() == true)
                            {
                                _viewModel.ShowRecordingStatus("Записываем аудио...");
                            }
                            return;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка парсинга сообщения WebSocket: " + ex.Message, ex);
            }
        }
    }
}
