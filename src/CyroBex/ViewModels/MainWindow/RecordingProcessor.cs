/*
 * Thin adapter over one StartRecordHandler instance. ToggleAsync forwards the current recording
 * state and components, then flattens the handler's result into a tuple the view model can assign
 * back to its fields, including the returned recording service and socket client. StopAsync stops
 * recording without passing a view model.
 */
using System.Threading.Tasks;
using CyroBex.Handlers;
using CyroBex.Interfaces;
using CyroBex.Models;
using CyroBex.Services;
using CyroBex.WebSocket;

namespace CyroBex.ViewModels.MainWindow;

/// <summary>
/// Обработчик команд записи: говорит с StartRecordHandler и возвращает компоненты,
/// которые можно присвоить полям ViewModel.
/// </summary>
public class RecordingProcessor
{
    private readonly StartRecordHandler _startRecordHandler = new();

    public async Task<(bool success, bool isRecording, string buttonText,
        RecordingService? recordingService, WebSocketClient? wsClient, string? errorMessage)>
        ToggleAsync(
            bool isRecording,
            AppConfiguration config,
            IChatService chat,
            RecordingService? recordingService,
            WebSocketClient? wsClient,
            MainWindowViewModel? viewModel = null)
    {
        var result = await _startRecordHandler.ToggleRecordingAsync(
            isRecording, config, chat, recordingService, wsClient, viewModel);

        return (result.Success,
            result.IsRecording,
            result.RecordButtonText,
            result.RecordingService,
            result.WebSocketClient,
            result.ErrorMessage);
    }

    public async Task StopAsync(
        RecordingService recordingService,
        IChatService chat,
        WebSocketClient wsClient)
    {
        // Passes null for the view model, while ToggleAsync forwards the optional one it receives.
        await _startRecordHandler.StopRecordingAsync(recordingService, chat, wsClient, null);
    }
}
