/*
 * Starts and stops a recording session whose audio is streamed over a WebSocket.
 * ToggleRecordingAsync picks the direction from isRecording. To start, it connects a
 * WebSocketClient with an SttWebsocketMessageProcessor listening for replies, builds a
 * RecordingService that sends its chunks through that client, and starts the recorder. To stop, it
 * stops and disposes both objects. Each call returns a ToggleRecordingResult with the new state,
 * the button caption and the live service and client, and the caller must pass these back in on
 * the next toggle.
 */
using System;
using System.Threading.Tasks;
using CyroBex.Models;
using CyroBex.Services;
using CyroBex.WebSocket;
using CyroBex.Utils;
using CyroBex.Interfaces;
using CyroBex.ViewModels;

namespace CyroBex.Handlers
{
    public class StartRecordHandler
    {
        /// <summary>
        /// This method does not rethrow. Start failures come back as Success false with an
        /// ErrorMessage. The stop branch always reports Success true, because StopRecordingAsync
        /// logs and swallows its own errors.
        /// </summary>
        public async Task<ToggleRecordingResult> ToggleRecordingAsync(
            bool isRecording,
            AppConfiguration config,
            IChatService chat,
            RecordingService? currentRecordingService,
            WebSocketClient? currentWsClient,
            MainWindowViewModel? viewModel = null)
        {
            if (isRecording)
            {
                // The returned nulls tell the caller to drop its references, since
                // StopRecordingAsync has already disposed both objects.
                await StopRecordingAsync(currentRecordingService, chat, currentWsClient, null);
                return new ToggleRecordingResult
                {
                    Success = true,
                    IsRecording = false,
                    RecordButtonText = "Начать запись",
                    RecordingService = null,
                    WebSocketClient = null
                };
            }

            // A failed connection throws from InitializeWebSocketClient and lands in the catch
            // below. The recorder is created only after the socket is open, and its callback
            // captures wsClient, so each chunk goes through that client's SendAudioAsync.
            try
            {
                // Инициализируем WebSocket клиент
                var wsClient = await InitializeWebSocketClient(config, chat, viewModel);

                // Создаем новый сервис записи
                var recordingService = new RecordingService(config, (chunk, token) => wsClient.SendAudioAsync(chunk, token));

                // Запускаем запись
                var startResult = await StartRecordingAsync(recordingService, chat);
                
                // StartRecordingAsync has already logged the error and posted it to chat, so this
                // branch only releases the connected socket before reporting failure.
                if (!startResult.Success)
                {
                    // Если запись не запустилась, закрываем WebSocket
                    await wsClient.CloseAsync();
                    wsClient.Dispose();
                    
                    return new ToggleRecordingResult
                    {
                        Success = false,
                        ErrorMessage = startResult.ErrorMessage,
                        IsRecording = false,
                        RecordButtonText = "Начать запись",
                        RecordingService = null,
                        WebSocketClient = null
                    };
                }

                return new ToggleRecordingResult
                {
                    Success = true,
                    IsRecording = true,
                    RecordButtonText = "Стоп",
                    RecordingService = recordingService,
                    WebSocketClient = wsClient
                };
            }
            catch (Exception ex)
            {
                // Reached when the connection or handshake fails, or when building the recorder
                // throws. The exception text is both posted to chat and returned.
                Logger.Error("Ошибка запуска записи", ex);
                chat?.AddMessage($"Ошибка запуска записи: {ex.Message}", ChatRole.System);
                return new ToggleRecordingResult
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                    IsRecording = false,
                    RecordButtonText = "Начать запись",
                    RecordingService = null,
                    WebSocketClient = null
                };
            }
        }

        /// <summary>
        /// The processor subscribes before ConnectAsync because ConnectAsync starts the receive
        /// loop itself, so the first messages after the handshake already reach it. With a null
        /// chat no processor is attached and incoming messages go nowhere. A false connect result
        /// is turned into an exception for the caller's catch.
        /// </summary>
        private static async Task<WebSocketClient> InitializeWebSocketClient(AppConfiguration config, IChatService chat, MainWindowViewModel? viewModel = null)
        {
            var wsClient = new WebSocketClient(config);
            
            if (chat != null)
            {
                var handler = new SttWebsocketMessageProcessor(chat, viewModel);
                wsClient.MessageReceived += handler.Process;
            }

            Logger.Debug($"Подключение к WebSocket серверу");
            var connected = await wsClient.ConnectAsync();
            if (!connected)
            {
                throw new Exception("Не удалось подключиться к WebSocket серверу");
            }

            return wsClient;
        }

        /// <summary>
        /// Turns an exception from RecordingService.StartRecordingAsync into Success false with the
        /// exception message, after logging it and posting it to chat. On success it posts a start
        /// notice.
        /// </summary>
        public async Task<StartRecordResult> StartRecordingAsync(RecordingService recordingService, IChatService chat)
        {
            Logger.Debug($"StartRecordHandler: начало запуска записи");
            
            var result = new StartRecordResult();
            
            try
            {
                await recordingService.StartRecordingAsync();
                chat?.AddMessage("Запись начата", ChatRole.System);
                
                result.Success = true;
                Logger.Info($"StartRecordHandler: запись успешно запущена");
                return result;
            }
            catch (Exception ex)
            {
                Logger.Error("StartRecordHandler: ошибка запуска записи", ex);
                chat?.AddMessage($"Ошибка запуска записи: {ex.Message}", ChatRole.System);
                
                result.Success = false;
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// The recorder is stopped before the socket closes, so audio stops flowing into a
        /// connection that is being torn down. The nested finally blocks close and dispose the
        /// client even if stopping the recorder throws, and dispose it even if closing throws. Any
        /// exception then reaches the outer catch, which posts an error instead of the stop notice.
        /// Null arguments are skipped.
        /// </summary>
        public async Task StopRecordingAsync(RecordingService? recordingService, IChatService? chat, WebSocketClient? wsClient, Action<string>? transcriptionHandler)
        {
            Logger.Info($"Остановка записи (StartRecordHandler)");
            
            try
            {
                try
                {
                    if (recordingService != null)
                    {
                        await recordingService.StopRecordingAsync();
                        recordingService.Dispose();
                        Logger.Debug($"RecordingService остановлен и освобожден");
                    }
                }
                finally
                {
                    if (wsClient != null)
                    {
                        try
                        {
                            await wsClient.CloseAsync();
                        }
                        finally
                        {
                            wsClient.Dispose();
                        }
                    }
                }
                
                chat?.AddMessage("Запись остановлена", ChatRole.System);
                Logger.Info($"Запись успешно остановлена (StartRecordHandler)");
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка остановки записи (StartRecordHandler)", ex);
                chat?.AddMessage($"Ошибка остановки записи: {ex.Message}", ChatRole.System);
            }
        }
    }
}
