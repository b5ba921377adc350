/*
 * Starts and stops an AudioCaptureManager and forwards each captured audio chunk to the callback
 * given at construction. IsRecording makes repeated start or stop calls no-ops. Each start creates
 * a fresh CancellationTokenSource and capture manager. Stopping cancels that token and then stops
 * and disposes the manager, so chunks raised after cancellation are not sent.
 */
using CyroBex.Models;
using CyroBex.Utils;

namespace CyroBex.Services;

/// <summary>
/// Сервис для управления записью аудио
/// Инкапсулирует логику работы с AudioCaptureManager
/// </summary>
public class RecordingService : IDisposable
{
    private AudioCaptureManager? _audioCaptureManager;
    private readonly AppConfiguration _config;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Receives each chunk together with the current session's token.
    /// </summary>
    private readonly Func<byte[], CancellationToken, Task> _sendAudioAsync;

    public bool IsRecording { get; private set; }
    
    public RecordingService(AppConfiguration config, Func<byte[], CancellationToken, Task> sendAudioAsync)
    {
        _config = config;
        _sendAudioAsync = sendAudioAsync;
    }
    
    /// <summary>
    /// Запускает запись аудио
    /// </summary>
    public async Task StartRecordingAsync()
    {
        if (IsRecording)
        {
            Logger.Warning("Попытка запустить запись, когда она уже запущена");
            return;
        }
        
        Logger.Info("Запуск записи");
        
        try
        {
            // The flag is set before capture starts; the catch clears it if construction or Start
            // throws, so a later start can try again.
            IsRecording = true;
            _cts = new CancellationTokenSource();

            Logger.Debug("Инициализация AudioCaptureManager");
            _audioCaptureManager = new AudioCaptureManager(_config);
            // The handler is subscribed before Start so the first chunks are not lost.
            _audioCaptureManager.AudioChunkAvailable += OnAudioChunkAvailable;
            _audioCaptureManager.Start();

            Logger.Info("Запись успешно запущена");
        }
        catch (Exception ex)
        {
            IsRecording = false;
            Logger.Error("Ошибка запуска записи", ex);
            throw;
        }
    }
    
    /// <summary>
    /// Останавливает запись аудио
    /// </summary>
    public async Task StopRecordingAsync()
    {
        if (!IsRecording)
        {
            Logger.Debug("Попытка остановить запись, когда она не запущена");
            return;
        }
        
        Logger.Info("Остановка записи");
        
        try
        {
            // The flag is cleared first, and errors here are logged, not rethrown, so the service
            // reads as stopped even when Stop or Dispose fails.
            IsRecording = false;
            // Cancelling before the manager stops means chunks raised during shutdown fail the
            // check in the chunk handler, and sends already running see a cancelled token.
            _cts?.Cancel();
            
            Logger.Debug("Остановка AudioCaptureManager");
            _audioCaptureManager?.Stop();
            _audioCaptureManager?.Dispose();
            _audioCaptureManager = null;
            
            Logger.Info("Запись успешно остановлена");
        }
        catch (Exception ex)
        {
            Logger.Error("Ошибка остановки записи", ex);
        }
    }

    private void OnAudioChunkAvailable(byte[] chunk)
    {
        // The == false test is false both when no token source exists yet and when it has been
        // cancelled.
        if (_cts?.Token.IsCancellationRequested == false)
        {
            // Each chunk is sent on its own task and not awaited, so the capture callback returns
            // at once. Sends can overlap and finish in any order.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _sendAudioAsync(chunk, _cts.Token);
                }
                catch (Exception ex)
                {
                    // A failed send is only logged, so recording continues.
                    Logger.Error($"Ошибка отправки аудио чанка: {ex.Message}", ex);
                }
            });
        }
    }
    
    public void Dispose()
    {
        // Waits at most 1000 ms for the stop before disposing the token source.
        StopRecordingAsync().Wait(1000);
        _cts?.Dispose();
    }
}
