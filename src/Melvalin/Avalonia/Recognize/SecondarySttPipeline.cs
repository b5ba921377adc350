/*
 * Runs a second microphone speech-to-text stream beside the main one. StartAsync opens a
 * RecognizeClient, passes its server messages through an AudioMessageProcessor to the chat
 * handler, starts a background send loop, and only then starts audio capture. Captured chunks go
 * from the capture callback to the send loop through a lock-guarded queue, a matching queue of
 * enqueue timestamps, and a semaphore counting pending chunks, while a lag monitor watches queued
 * bytes and chunk age. Stop tears this down in order: it cancels and empties the queue, detaches
 * and disposes capture, then unhooks and disposes the client. Every failure path of StartAsync
 * also calls Stop.
 */
using Melvalin.Avalonia.Audio;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Recognize;

internal sealed class SecondarySttPipeline
{
    /// <summary>
    /// The two queues move in lockstep under lock(_sendQueue), with each chunk's UTC tick time at
    /// the same position; _queuedAudioBytes is the total size of the waiting chunks.
    /// </summary>
    private readonly Queue<byte[]> _sendQueue = [];
    private readonly Queue<long> _sendQueueEnqueuedAtTicks = [];
    /// <summary>
    /// Starts at zero, so the send loop waits until the first chunk is released.
    /// </summary>
    private readonly SemaphoreSlim _queueSignal = new(0);
    private readonly AvaloniaChatMessageHandler _chatMessageHandler;
    private readonly Action<string> _recordingStatusUpdater;
    private readonly Func<Task> _requestAnswerWithoutUpdatingTime;
    private readonly ITemplateProvider _templateProvider;
    private RecognizeClient? _recognizeClient;
    private AudioCaptureManager? _audioCaptureManager;
    private CancellationTokenSource? _sendQueueCts;
    private Action<string>? _disconnectedHandler;
    private readonly AudioSendQueueLagMonitor _sendQueueLagMonitor;
    private long _queuedAudioBytes;

    public SecondarySttPipeline(
        AvaloniaChatMessageHandler chatMessageHandler,
        Action<string> recordingStatusUpdater,
        Func<Task> requestAnswerWithoutUpdatingTime,
        ITemplateProvider templateProvider)
    {
        _chatMessageHandler = chatMessageHandler;
        _recordingStatusUpdater = recordingStatusUpdater;
        _requestAnswerWithoutUpdatingTime = requestAnswerWithoutUpdatingTime;
        _templateProvider = templateProvider;
        _sendQueueLagMonitor = new(chatMessageHandler, nameof(SecondarySttPipeline));
    }

    public bool IsRunning { get; private set; }

    public event Action<double>? AudioLevelAvailable;

    public async Task<bool> StartAsync(RuntimeConfiguration baseConfig, Action<string>? disconnectedHandler, SessionController sessionController)
    {
        // A second call while running returns true without reconnecting or replacing the
        // disconnect handler.
        if (IsRunning)
        {
            return true;
        }

        try
        {
            var micConfig = baseConfig.CreateSecondaryMicrophoneConfig();
            _recognizeClient = new(_chatMessageHandler, _templateProvider);

            if (disconnectedHandler != null)
            {
                // The handler is kept so that Stop can unsubscribe the same delegate.
                _disconnectedHandler = disconnectedHandler;
                _recognizeClient.OnDisconnected += disconnectedHandler;
            }

            if (!await _recognizeClient.ConnectAsync(micConfig, AudioSourceType.MICROPHONE).ConfigureAwait(false))
            {
                // A refused connection clears the partly built client and returns false without
                // showing a message, unlike the exception path.
                Stop();
                return false;
            }

            var audioProcessor = new AudioMessageProcessor(
                _chatMessageHandler,
                _recordingStatusUpdater,
                _requestAnswerWithoutUpdatingTime,
                AudioSourceType.MICROPHONE);
            audioProcessor.SetSessionController(sessionController);
            // Partial and final results reach the chat handler wrapped in UiSafe.Do.
            audioProcessor.PartialMessageReceived += parsed =>
                UiSafe.Do(() => _chatMessageHandler.HandleSpeechRecognizePartial(parsed));
            audioProcessor.FinalMessageReceived += parsed =>
                UiSafe.Do(() => _chatMessageHandler.HandleSpeechRecognizeFinal(parsed));

            _recognizeClient.MessageReceived += audioProcessor.ProcessServerMessage;

            // Each start gets a new token source, and the send loop starts before capture so
            // chunks always have a consumer.
            _sendQueueCts = new();
            SafeTask.FireAndForget(ProcessSendQueueAsync(_sendQueueCts.Token), nameof(SecondarySttPipeline) + ".ProcessSendQueue");

            _audioCaptureManager = new(micConfig, AudioSourceType.MICROPHONE);
            _audioCaptureManager.AudioChunkAvailable += EnqueueAudioChunk;
            _audioCaptureManager.AudioLevelAvailable += ForwardAudioLevel;
            _audioCaptureManager.Start();
            // Set only after every step has succeeded, so a failed start leaves the pipeline
            // marked not running.
            IsRunning = true;
            return true;
        }
        catch (Exception ex)
        {
            LogHelper.Log("Secondary STT start failed: " + ex.Message, ex);
            // Cleanup runs before the error message is shown, and only errors that the formatter
            // selects are reported to the server.
            Stop();
            _chatMessageHandler.ShowSystemMessage(RecognitionErrorMessageFormatter.Format(ex), SystemMessageType.Error);
            if (RecognitionErrorMessageFormatter.ShouldReportToServer(ex))
            {
                await ClientErrorReporter.SendClientErrorWithLogAsync(AppState.UserId, $"[{nameof(SecondarySttPipeline)}.{nameof(StartAsync)}] {ex}").ConfigureAwait(false);
            }

            return false;
        }
    }

    private void CancelSendQueue()
    {
        try
        {
            _sendQueueCts?.Cancel();
            _sendQueueCts?.Dispose();
        }
        catch (Exception ex)
        {
            LogHelper.Log("Secondary STT queue cancellation failed: " + ex.Message, ex);
        }
        finally
        {
            // Cleared even if Cancel or Dispose throws, so the next start creates a fresh source.
            _sendQueueCts = null;
        }

        // Dropping queued chunks and resetting the byte total makes a later start begin empty.
        lock (_sendQueue)
        {
            _sendQueue.Clear();
            _sendQueueEnqueuedAtTicks.Clear();
            _queuedAudioBytes = 0;
        }

        // Zero-timeout waits drain leftover semaphore counts, so chunks that were cleared cannot
        // wake a later loop into empty dequeues.
        while (_queueSignal.Wait(0))
        {
        }
    }

    private void EnqueueAudioChunk(byte[] data)
    {
        long queuedBytes;
        long oldestEnqueuedAtTicks;
        // Runs on the capture callback. The byte total and the oldest timestamp are read inside
        // the lock, and the lag check and the signal happen outside it. Example: with three
        // 3200-byte chunks waiting, queuedBytes is 9600 and the oldest time is the first chunk's.
        lock (_sendQueue)
        {
            var enqueuedAtTicks = DateTime.UtcNow.Ticks;
            _sendQueue.Enqueue(data);
            _sendQueueEnqueuedAtTicks.Enqueue(enqueuedAtTicks);
            _queuedAudioBytes += data.Length;
            queuedBytes = _queuedAudioBytes;
            oldestEnqueuedAtTicks = _sendQueueEnqueuedAtTicks.Count > 0 ? _sendQueueEnqueuedAtTicks.Peek() : 0;
        }

        _sendQueueLagMonitor.CheckQueue(queuedBytes, oldestEnqueuedAtTicks);
        _queueSignal.Release();
    }

    private void ForwardAudioLevel(double level)
    {
        AudioLevelAvailable?.Invoke(level);
    }

    private async Task ProcessSendQueueAsync(CancellationToken token)
    {
        // Ends on cancellation, or when the client is null or disconnected. This is checked before
        // each wait, so a disconnect during a wait is noticed only after the next signal.
        while (!token.IsCancellationRequested && _recognizeClient?.IsConnected == true)
        {
            try
            {
                await _queueSignal.WaitAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            byte[]? data = null;
            long enqueuedAtTicks = 0;
            long queuedBytes = 0;
            lock (_sendQueue)
            {
                if (_sendQueue.Count > 0)
                {
                    data = _sendQueue.Dequeue();
                    enqueuedAtTicks = _sendQueueEnqueuedAtTicks.Count > 0 ? _sendQueueEnqueuedAtTicks.Dequeue() : 0;
                    // The total is clamped at zero in case a clear reset it while a chunk was out.
                    _queuedAudioBytes = Math.Max(0, _queuedAudioBytes - data.Length);
                    queuedBytes = _queuedAudioBytes;
                }
            }

            // A signal can find the queue empty after CancelSendQueue cleared it; the loop then
            // just waits again.
            if (data == null)
            {
                continue;
            }

            _sendQueueLagMonitor.CheckDequeuedChunk(enqueuedAtTicks, queuedBytes);

            try
            {
                // Copied locally because Stop can set the field to null at any time.
                var client = _recognizeClient;
                if (client?.IsConnected == true)
                {
                    await client.SendAudioAsync(data, token).ConfigureAwait(false);
                }
                else
                {
                    // The chunk is dropped, not put back in the queue.
                    _sendQueueLagMonitor.WarnConnectionIssue("Secondary STT WebSocket is not connected while sending audio.");
                }
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                // The filter lets exceptions raised after cancellation leave the loop instead of
                // being logged here.
                LogHelper.Log("Secondary STT send error: " + ex.Message);
                _sendQueueLagMonitor.WarnConnectionIssue(ex.Message);
            }
        }
    }

    public void Stop()
    {
        // Cleared first, so the pipeline reads as stopped while teardown runs. A repeat call finds
        // the fields null and only clears the already-empty queue.
        IsRunning = false;
        CancelSendQueue();

        var captureManager = _audioCaptureManager;
        // The field is cleared before disposal, so no other code reaches a capture manager that is
        // being torn down.
        _audioCaptureManager = null;
        if (captureManager != null)
        {
            try
            {
                captureManager.AudioChunkAvailable -= EnqueueAudioChunk;
                captureManager.AudioLevelAvailable -= ForwardAudioLevel;
                captureManager.Dispose();
            }
            catch (Exception ex)
            {
                LogHelper.Log("Secondary STT audio cleanup failed: " + ex.Message, ex);
            }
        }

        var recognizeClient = _recognizeClient;
        _recognizeClient = null;
        if (recognizeClient != null && _disconnectedHandler != null)
        {
            recognizeClient.OnDisconnected -= _disconnectedHandler;
            _disconnectedHandler = null;
        }

        try
        {
            recognizeClient?.Dispose();
        }
        catch (Exception ex)
        {
            LogHelper.Log("Secondary STT client cleanup failed: " + ex.Message, ex);
        }
    }
}
