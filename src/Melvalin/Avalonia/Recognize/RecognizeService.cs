/*
 * Streams captured audio to a speech-to-text WebSocket and keeps that stream alive for one
 * recognition session at a time. Captured chunks go into a 30-second ring buffer and a locked send
 * queue, and can also be kept for a WAV file. A background loop drains the queue into the current
 * client, whose messages reach the UI through a swappable message processor. In combined mode a
 * secondary pipeline carries the microphone while the primary path carries the speaker; manual
 * multilang mode bypasses all of this and uses its own session. When the client disconnects, a
 * gated recovery moves to the next host, rebuilds the client and restarts the loop. The
 * _isStopping and IsRecognizing flags tell that recovery and the send loop when to give up.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Melvalin.Avalonia.Audio;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Services;
using NAudio.Wave;
using ChatWindow.Localization;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;

namespace Melvalin.Avalonia.Recognize;

/// <summary>
/// Owns the client, capture manager, processors and queue for one session, and rebuilds them on
/// start, on a source switch and on reconnect.
/// </summary>
internal sealed class RecognizeService : IDisposable
{
    private const bool SendToServer = true;

    private readonly AvaloniaChatMessageHandler _chatMessageHandler;
    private readonly ITemplateProvider _templateProvider;
    private readonly Action<string> _recordingStatusUpdater;
    private readonly Action _recordingStatusHider;
    private readonly Func<Task> _requestAnswerWithoutUpdatingTime;
    private readonly SessionController _sessionController;
    private readonly AudioSendQueueLagMonitor _sendQueueLagMonitor;
    /// <summary>
    /// Used only by SendFinishManualRecognize, which goes through REST and not through the
    /// WebSocket client.
    /// </summary>
    private readonly SttRestService _sttRestService = new();
    /// <summary>
    /// Holds the chunks waiting to be sent, in capture order. It is paired with the next queue, and
    /// both are read and written only under lock(_sendQueue).
    /// </summary>
    private readonly Queue<byte[]> _sendQueue = new();
    /// <summary>
    /// Holds one UtcNow tick value per chunk in _sendQueue, in the same order, so the head
    /// timestamp always belongs to the head chunk.
    /// </summary>
    private readonly Queue<long> _sendQueueEnqueuedAtTicks = new();
    /// <summary>
    /// Counting signal: each enqueued chunk releases it once, and the send loop takes one count for
    /// each dequeue attempt.
    /// </summary>
    private readonly SemaphoreSlim _queueSignal = new(0);
    /// <summary>
    /// Lets only one failover reconnect run at a time, even if several disconnect events arrive
    /// together.
    /// </summary>
    private readonly SemaphoreSlim _reconnectGate = new(1, 1);

    /// <summary>
    /// Replaced on each reconnect. The send loop reads it again on every iteration.
    /// </summary>
    private RecognizeClient? _recognizeClient;
    private AudioCaptureManager? _audioCaptureManager;
    /// <summary>
    /// The client's MessageReceived lambda reads this field for each message, so replacing it sends
    /// later messages to the new processor without subscribing again.
    /// </summary>
    private AudioMessageProcessor? _primaryMessageProcessor;
    private SecondarySttPipeline? _secondaryPipeline;
    private ManualMultilangRecognizeSession? _manualMultilangSession;
    private AudioRingBuffer? _ringBuffer;
    /// <summary>
    /// A new source is made for each run of the send loop, so cancelling it ends only that run.
    /// </summary>
    private CancellationTokenSource? _sendQueueCts;
    /// <summary>
    /// Cached so that the very same delegate instance can be removed with -=. It is also passed to
    /// the secondary pipeline.
    /// </summary>
    private Action<string>? _disconnectedHandler;

    /// <summary>
    /// Copies of every primary chunk captured while SaveAudioSessions is on. StopAsync writes them
    /// to WAV, and StartAsync clears them.
    /// </summary>
    private readonly List<byte[]> _allAudioChunks = new();
    private readonly object _audioChunksLock = new();
    /// <summary>
    /// 16 kHz, 16-bit, mono PCM is 32,000 bytes per second. The ring buffer and the saved WAV both
    /// use this format.
    /// </summary>
    private readonly WaveFormat _waveFormat = new(16000, 16, 1);
    /// <summary>
    /// Running byte total of _sendQueue, kept in step with it under the same lock.
    /// </summary>
    private long _queuedAudioBytes;
    /// <summary>
    /// Set before any teardown so that recovery and the send loop stop acting. Only StartAsync sets
    /// it back to false.
    /// </summary>
    private bool _isStopping;

    public RecognizeService(
        AvaloniaChatMessageHandler chatMessageHandler,
        ITemplateProvider templateProvider,
        Action<string> recordingStatusUpdater,
        Action recordingStatusHider,
        Func<Task> requestAnswerWithoutUpdatingTime,
        SessionController sessionController)
    {
        _chatMessageHandler = chatMessageHandler;
        _templateProvider = templateProvider;
        _recordingStatusUpdater = recordingStatusUpdater;
        _recordingStatusHider = recordingStatusHider;
        _requestAnswerWithoutUpdatingTime = requestAnswerWithoutUpdatingTime;
        _sessionController = sessionController;
        _sendQueueLagMonitor = new AudioSendQueueLagMonitor(chatMessageHandler, nameof(RecognizeService));
    }

    /// <summary>
    /// Set true only after a successful start in either mode, and set false by stop, dispose or a
    /// failed start.
    /// </summary>
    public bool IsRecognizing { get; private set; }

    /// <summary>
    /// Returns true if a session is already running or has just started. Returns false if the
    /// WebSocket connection fails or any step throws, and in both cases the partly built parts are
    /// torn down.
    /// </summary>
    public async Task<bool> StartAsync()
    {
        try
        {
            if (IsRecognizing)
            {
                LogHelper.Log("RecognizeService already running");
                return true;
            }

            // Drops audio saved in the previous session, so the next WAV holds only this session.
            lock (_audioChunksLock)
            {
                _allAudioChunks.Clear();
            }

            _isStopping = false;
            var config = AppState.ReloadRuntimeConfig();
            // For example, SPEAKER_AND_MICROPHONE sends the speaker over this client and the
            // microphone over the secondary pipeline, while MICROPHONE alone sends only the
            // microphone over this client.
            var isCombined = config.AudioSourceType == AudioSourceType.SPEAKER_AND_MICROPHONE;
            var primarySource = isCombined ? AudioSourceType.SPEAKER : config.AudioSourceType;
            LogHelper.Log(
                $"[RecognizeService] StartAsync. " +
                $"sttModel={config.SttModel}, " +
                $"audioSource={config.AudioSourceType}, " +
                $"primarySource={primarySource}, " +
                $"combined={isCombined}");

            // Manual multilang mode never creates the client, queue, ring buffer or capture
            // manager. Its session object is created once and reused on later starts.
            if (IsManualMultilang(config))
            {
                LogHelper.Log("[RecognizeService] Starting manual multilang session");
                _manualMultilangSession ??= CreateManualMultilangSession();
                _manualMultilangSession.Start(config);
                IsRecognizing = true;
                return true;
            }

            // The disconnect handler is attached before connecting. A disconnect raised before
            // IsRecognizing is set is ignored by the guard in RecoverAfterDisconnectAsync.
            _recognizeClient = new RecognizeClient(_chatMessageHandler, _templateProvider);
            EnsureDisconnectedHandler();
            _recognizeClient.OnDisconnected += _disconnectedHandler!;

            if (!await _recognizeClient.ConnectAsync(
                    config,
                    isCombined ? AudioSourceType.SPEAKER : null).ConfigureAwait(false))
            {
                // A failed connect leaves nothing attached or allocated: the handler is removed
                // and the client disposed before returning false.
                LogHelper.Log("[RecognizeService] STT WebSocket connection failed");
                if (_disconnectedHandler != null)
                {
                    _recognizeClient.OnDisconnected -= _disconnectedHandler;
                    _disconnectedHandler = null;
                }
                _recognizeClient.Dispose();
                _recognizeClient = null;
                IsRecognizing = false;
                return false;
            }

            // The processor must exist before messages can arrive, because the attached handler
            // drops messages while the field is null.
            _primaryMessageProcessor = CreatePrimaryMessageProcessor(primarySource);
            AttachPrimaryMessageHandler(_recognizeClient);

            // From this point on, a disconnect triggers recovery. The send loop requires the
            // client to be connected, which ConnectAsync just confirmed.
            IsRecognizing = true;
            StartSendQueueProcessor();
            // Created before capture starts so that the first chunk is buffered. Thirty seconds of
            // this format is 960,000 bytes of PCM.
            _ringBuffer = new AudioRingBuffer(_waveFormat, TimeSpan.FromSeconds(30));
            StartPrimaryCaptureManager(config, isCombined ? AudioSourceType.SPEAKER : null);

            if (isCombined)
            {
                LogHelper.Log("[RecognizeService] Starting secondary microphone pipeline");
                _secondaryPipeline = CreateSecondaryPipeline();
                // A secondary failure is only logged. The speaker path keeps running on its own.
                if (!await _secondaryPipeline.StartAsync(config, _disconnectedHandler, _sessionController).ConfigureAwait(false))
                {
                    LogHelper.Log("Failed to start secondary microphone STT pipeline");
                }
            }

            LogHelper.Log("[RecognizeService] StartAsync completed successfully");

            return true;
        }
        catch (Exception ex)
        {
            // Teardown comes before the error is shown, so the service is already inactive when
            // OnError handlers run.
            CleanupAfterStartFailure();
            ShowRecognitionError(ex);
            if (RecognitionErrorMessageFormatter.ShouldReportToServer(ex))
            {
                await ClientErrorReporter.SendClientErrorWithLogAsync(
                    AppState.UserId,
                    "[RecognizeService.StartAsync] " + ex
                ).ConfigureAwait(false);
            }
            OnError?.Invoke(ex);
            return false;
        }
    }

    /// <summary>
    /// Sets _isStopping first so that any recovery or send iteration triggered by the teardown
    /// exits early.
    /// </summary>
    private void CleanupAfterStartFailure()
    {
        _isStopping = true;
        IsRecognizing = false;
        _primaryMessageProcessor = null;
        _ringBuffer = null;
        CancelSendQueue();
        StopPrimaryCaptureManagerSafely();
        StopSecondaryPipelineSafely();
        DisposeRecognizeClientSafely();
    }

    private void ShowRecognitionError(Exception ex)
    {
        _chatMessageHandler.ShowSystemMessage(
            RecognitionErrorMessageFormatter.Format(ex),
            SystemMessageType.Error);
    }

    /// <summary>
    /// The isManual argument only controls the closing message. The multilang check reads the
    /// current config before anything is torn down.
    /// </summary>
    public async Task StopAsync(bool isManual = true)
    {
        var isManualMultilang = IsManualMultilang(AppState.RuntimeConfig);
        _isStopping = true;
        IsRecognizing = false;
        LogHelper.Log($"RecognizeService StopAsync called. isManual={isManual}, isManualMultilang={isManualMultilang}");

        // Capture is stopped before the queue is cancelled, so no new chunk is enqueued after the
        // queue is cleared.
        StopPrimaryCaptureManagerSafely();
        StopSecondaryPipeline();
        _primaryMessageProcessor = null;
        CancelSendQueue();

        // A running multilang session returns here, so that path skips the client close and the
        // WAV save.
        if (_manualMultilangSession?.IsRunning == true)
        {
            await _manualMultilangSession.StopAsync().ConfigureAwait(false);
            return;
        }

        if (_recognizeClient != null)
        {
            if (_disconnectedHandler != null)
            {
                _recognizeClient.OnDisconnected -= _disconnectedHandler;
                _disconnectedHandler = null;
            }
            // CloseAsync runs before Dispose, and the handler is removed first so that closing
            // does not start a failover reconnect.
            await _recognizeClient.CloseAsync().ConfigureAwait(false);
            _recognizeClient.Dispose();
            _recognizeClient = null;
        }

        // Runs after capture has stopped, so the saved chunk list no longer grows.
        await SaveAudioToFile().ConfigureAwait(false);

        if (isManual && !isManualMultilang)
        {
            _chatMessageHandler.ShowSystemMessage(
                TranslationManager.GetUiTranslation("session_closed_by_user"),
                SystemMessageType.Success);
        }
    }

    public async Task SendFinishManualRecognize()
    {
        await _sttRestService.RecognizeNowAsync(_templateProvider).ConfigureAwait(false);
    }

    public event Action<Exception>? OnError;
    public event Action<double>? AudioLevelAvailable;

    /// <summary>
    /// Returns null until a non-multilang start has created the buffer, and again after a failed
    /// start clears it.
    /// </summary>
    public byte[]? GetLastThirtySecondsWav() => _ringBuffer?.GetLastDurationWav();

    /// <summary>
    /// Unlike StopAsync, this neither saves the WAV nor shows a message. It also disposes the
    /// multilang session and the reconnect gate.
    /// </summary>
    public void Dispose()
    {
        _isStopping = true;
        IsRecognizing = false;

        StopPrimaryCaptureManagerSafely();
        StopSecondaryPipelineSafely();
        if (_manualMultilangSession != null)
        {
            _manualMultilangSession.AudioLevelAvailable -= ForwardAudioLevel;
            _manualMultilangSession.Dispose();
            _manualMultilangSession = null;
        }
        if (_recognizeClient != null && _disconnectedHandler != null)
        {
            _recognizeClient.OnDisconnected -= _disconnectedHandler;
            _disconnectedHandler = null;
        }
        _recognizeClient?.Dispose();
        CancelSendQueue();
        _reconnectGate.Dispose();
        _primaryMessageProcessor = null;
    }

    /// <summary>
    /// Needs both the MULTI_LANG model and MANUAL mode. A null config counts as not multilang.
    /// </summary>
    private static bool IsManualMultilang(RuntimeConfiguration? config)
    {
        return config != null
            && config.SttModel == SttModel.MULTI_LANG
            && config.MultiLangModelMode == MultilLangModelMode.MANUAL;
    }

    /// <summary>
    /// Switches the audio source while a WebSocket session runs. It does nothing when not
    /// recognizing or when there is no capture manager, as in manual multilang mode.
    /// </summary>
    public async Task ReloadAudioSourcesFromConfigAsync(AudioSourceType? targetSourceOverride = null)
    {
        try
        {
            if (!IsRecognizing || _audioCaptureManager == null)
            {
                return;
            }

            // With an override, the in-memory config is used without reloading, and the chosen
            // source is then written back into that config object.
            var config = targetSourceOverride.HasValue
                ? AppState.RuntimeConfig
                : AppState.ReloadRuntimeConfig();

            if (config == null)
            {
                return;
            }

            var targetSource = targetSourceOverride ?? config.AudioSourceType;
            config.AudioSourceType = targetSource;

            // Combined mode keeps the primary path on the speaker, and the secondary pipeline is
            // started only if it is not already running.
            if (targetSource == AudioSourceType.SPEAKER_AND_MICROPHONE)
            {
                EnsurePrimaryCaptureManager(config, AudioSourceType.SPEAKER, true);
                _primaryMessageProcessor = CreatePrimaryMessageProcessor(AudioSourceType.SPEAKER);
                if (_secondaryPipeline?.IsRunning != true)
                {
                    _secondaryPipeline = CreateSecondaryPipeline();
                    if (!await _secondaryPipeline.StartAsync(config, _disconnectedHandler, _sessionController).ConfigureAwait(false))
                    {
                        LogHelper.Log("[RecognizeService] Failed to start secondary microphone STT pipeline during audio source switch");
                    }
                }

                return;
            }

            // Stopped first, so a switch away from combined mode leaves only the primary path
            // capturing.
            StopSecondaryPipeline();
            EnsurePrimaryCaptureManager(config, targetSource, false);
            // The processor is replaced even when the source is unchanged, so that later messages
            // carry the target source.
            _primaryMessageProcessor = CreatePrimaryMessageProcessor(targetSource);
            LogHelper.Log($"[RecognizeService] Switched audio source to {targetSource}");
        }
        catch (Exception ex)
        {
            LogHelper.Log("[RecognizeService] Error in ReloadAudioSourcesFromConfigAsync: " + ex);
            ShowRecognitionError(ex);

            if (RecognitionErrorMessageFormatter.ShouldReportToServer(ex))
            {
                await ClientErrorReporter.SendClientErrorWithLogAsync(
                    AppState.UserId,
                    "[RecognizeService.ReloadAudioSourcesFromConfigAsync] " + ex
                ).ConfigureAwait(false);
            }

            // After an error the whole session is stopped through the controller, and OnError is
            // raised only after that.
            await _sessionController.StopAsync(
                false,
                "Остановка сессии из-за ошибки распознавания голоса").ConfigureAwait(false);

            OnError?.Invoke(ex);
        }
    }

    /// <summary>
    /// Each processor is bound to one source. Its partial and final results are marshalled to the
    /// UI through UiSafe.Do.
    /// </summary>
    private AudioMessageProcessor CreatePrimaryMessageProcessor(AudioSourceType source)
    {
        var processor = new AudioMessageProcessor(
            _chatMessageHandler,
            _recordingStatusUpdater,
            _requestAnswerWithoutUpdatingTime,
            source);
        processor.SetSessionController(_sessionController);
        processor.PartialMessageReceived += parsed => UiSafe.Do(() => _chatMessageHandler.HandleSpeechRecognizePartial(parsed));
        processor.FinalMessageReceived += parsed => UiSafe.Do(() => _chatMessageHandler.HandleSpeechRecognizeFinal(parsed));
        return processor;
    }

    private void AttachPrimaryMessageHandler(RecognizeClient recognizeClient)
    {
        // Never removed from the client. Because the field is read for each message, setting
        // _primaryMessageProcessor to null drops messages.
        recognizeClient.MessageReceived += message =>
        {
            _primaryMessageProcessor?.ProcessServerMessage(message);
        };
    }

    private void EnsureDisconnectedHandler()
    {
        // The ??= keeps one delegate for the life of the session. Recovery runs fire-and-forget,
        // so the code raising the disconnect is not held up by the reconnect.
        _disconnectedHandler ??= reason => SafeTask.FireAndForget(
            () => RecoverAfterDisconnectAsync(reason),
            $"{nameof(RecognizeService)}.RecoverAfterDisconnect");
    }

    private void StartPrimaryCaptureManager(
        RuntimeConfiguration config,
        AudioSourceType? overrideSource = null)
    {
        // A null overrideSource lets the manager take its source from config. Combined mode passes
        // SPEAKER instead.
        _audioCaptureManager = new AudioCaptureManager(config, overrideSource);
        _audioCaptureManager.AudioChunkAvailable += OnPrimaryAudioChunkAvailable;
        _audioCaptureManager.AudioLevelAvailable += ForwardAudioLevel;
        _audioCaptureManager.Start();
    }

    private SecondarySttPipeline CreateSecondaryPipeline()
    {
        var secondaryPipeline = new SecondarySttPipeline(
            _chatMessageHandler,
            _recordingStatusUpdater,
            _requestAnswerWithoutUpdatingTime,
            _templateProvider);
        secondaryPipeline.AudioLevelAvailable += ForwardAudioLevel;
        return secondaryPipeline;
    }

    private ManualMultilangRecognizeSession CreateManualMultilangSession()
    {
        var session = new ManualMultilangRecognizeSession(
            _chatMessageHandler,
            _templateProvider,
            _recordingStatusUpdater,
            _recordingStatusHider,
            reason => _sessionController.StopAsync(true, reason));
        session.AudioLevelAvailable += ForwardAudioLevel;
        return session;
    }

    /// <summary>
    /// Keeps the existing manager if, after it reloads config, it already captures targetSource.
    /// Otherwise it is stopped and replaced; useOverride forces targetSource on the new manager.
    /// </summary>
    private void EnsurePrimaryCaptureManager(
        RuntimeConfiguration config,
        AudioSourceType targetSource,
        bool useOverride)
    {
        if (_audioCaptureManager != null)
        {
            _audioCaptureManager.ReloadAudioSourceFromConfig();
            if (_audioCaptureManager.CurrentSource == targetSource)
            {
                return;
            }

            StopPrimaryCaptureManagerSafely();
        }

        StartPrimaryCaptureManager(config, useOverride ? targetSource : null);
    }

    /// <summary>
    /// The field is cleared before Stop, so other callers see null at once. Unlike
    /// StopSecondaryPipelineSafely, exceptions from Stop reach the caller.
    /// </summary>
    private void StopSecondaryPipeline()
    {
        var secondaryPipeline = _secondaryPipeline;
        _secondaryPipeline = null;
        if (secondaryPipeline == null)
        {
            return;
        }

        secondaryPipeline.AudioLevelAvailable -= ForwardAudioLevel;
        secondaryPipeline.Stop();
    }

    /// <summary>
    /// Handlers are detached before Dispose, so chunks arriving late no longer reach the ring
    /// buffer or the queue.
    /// </summary>
    private void StopPrimaryCaptureManagerSafely()
    {
        var audioCaptureManager = _audioCaptureManager;
        _audioCaptureManager = null;
        if (audioCaptureManager == null)
        {
            return;
        }

        try
        {
            audioCaptureManager.AudioChunkAvailable -= OnPrimaryAudioChunkAvailable;
            audioCaptureManager.AudioLevelAvailable -= ForwardAudioLevel;
            audioCaptureManager.Dispose();
        }
        catch (Exception ex)
        {
            LogHelper.Log("[RecognizeService] Primary audio cleanup after failed start failed: " + ex.Message, ex);
        }
    }

    private void StopSecondaryPipelineSafely()
    {
        var secondaryPipeline = _secondaryPipeline;
        _secondaryPipeline = null;
        if (secondaryPipeline == null)
        {
            return;
        }

        try
        {
            secondaryPipeline.AudioLevelAvailable -= ForwardAudioLevel;
            secondaryPipeline.Stop();
        }
        catch (Exception ex)
        {
            LogHelper.Log("[RecognizeService] Secondary audio cleanup after failed start failed: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Clears _disconnectedHandler even when there is no client, so the next start builds a new
    /// delegate.
    /// </summary>
    private void DisposeRecognizeClientSafely()
    {
        var recognizeClient = _recognizeClient;
        _recognizeClient = null;
        if (recognizeClient == null)
        {
            _disconnectedHandler = null;
            return;
        }

        if (_disconnectedHandler != null)
        {
            recognizeClient.OnDisconnected -= _disconnectedHandler;
            _disconnectedHandler = null;
        }

        try
        {
            recognizeClient.Dispose();
        }
        catch (Exception ex)
        {
            LogHelper.Log("[RecognizeService] Recognize client cleanup after failed start failed: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// The loop started here ends when this token is cancelled or when the current client is not
    /// connected at the top of an iteration.
    /// </summary>
    private void StartSendQueueProcessor()
    {
        _sendQueueCts = new CancellationTokenSource();
        SafeTask.FireAndForget(ProcessSendQueueAsync(_sendQueueCts.Token), $"{nameof(RecognizeService)}.ProcessSendQueue");
    }

    /// <summary>
    /// Cancelling stops the current loop. The source is then disposed and the field cleared, so the
    /// next StartSendQueueProcessor makes a new one.
    /// </summary>
    private void CancelSendQueue(bool clearQueue = true)
    {
        try
        {
            _sendQueueCts?.Cancel();
            _sendQueueCts?.Dispose();
        }
        catch (Exception ex)
        {
            LogHelper.Log("[RecognizeService] Send queue cancellation failed: " + ex.Message, ex);
        }
        finally
        {
            _sendQueueCts = null;
        }

        if (clearQueue)
        {
            ClearSendQueue();
        }
    }

    /// <summary>
    /// Each chunk goes first to the ring buffer, then to the send queue, and optionally to the
    /// saved list as a separate copy.
    /// </summary>
    private void OnPrimaryAudioChunkAvailable(byte[] chunk)
    {
        _ringBuffer?.AddSamples(chunk, 0, chunk.Length);
        EnqueueAudioChunk(chunk);

        if (AppState.RuntimeConfig.SaveAudioSessions)
        {
            lock (_audioChunksLock)
            {
                _allAudioChunks.Add((byte[])chunk.Clone());
            }
        }
    }

    private void ForwardAudioLevel(double level)
    {
        AudioLevelAvailable?.Invoke(level);
    }

    /// <summary>
    /// The flags are checked once before waiting on the gate and again after, because a stop or an
    /// earlier recovery may finish while this call waits.
    /// </summary>
    private async Task RecoverAfterDisconnectAsync(string? reason)
    {
        if (_isStopping || !IsRecognizing)
        {
            return;
        }

        await _reconnectGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_isStopping || !IsRecognizing)
            {
                return;
            }

            LogHelper.Log("[RecognizeService] STT disconnected. Starting failover reconnect. reason=" + (reason ?? "not specified"));
            _sendQueueLagMonitor.WarnConnectionIssue(reason);
            // Moves ServerUriManager to its next host before the new client is created.
            ServerUriManager.SwitchToNextHost("STT WebSocket disconnected");
            // The old loop, queue, secondary pipeline and client are all torn down before
            // reconnecting. The primary capture manager stays alive and keeps enqueueing.
            CancelSendQueue();
            StopSecondaryPipeline();
            // Removes the handler from the old client but keeps _disconnectedHandler, so the new
            // client subscribes with the same delegate.
            DisposeCurrentRecognizeClient();

            var config = AppState.ReloadRuntimeConfig();
            var isCombined = config.AudioSourceType == AudioSourceType.SPEAKER_AND_MICROPHONE;
            var primarySource = isCombined ? AudioSourceType.SPEAKER : config.AudioSourceType;
            var recognizeClient = new RecognizeClient(_chatMessageHandler, _templateProvider);
            EnsureDisconnectedHandler();
            recognizeClient.OnDisconnected += _disconnectedHandler!;

            // A failed reconnect does not retry; the session is stopped with the disconnect
            // reason.
            if (!await recognizeClient.ConnectAsync(
                    config,
                    isCombined ? AudioSourceType.SPEAKER : null).ConfigureAwait(false))
            {
                recognizeClient.Dispose();
                LogHelper.Log("[RecognizeService] STT failover reconnect failed; stopping session");
                await StopAsyncSafe(reason).ConfigureAwait(false);
                return;
            }

            // If a stop happened during ConnectAsync, the new client is discarded and is never
            // stored in _recognizeClient.
            if (_isStopping || !IsRecognizing)
            {
                recognizeClient.Dispose();
                return;
            }

            _recognizeClient = recognizeClient;
            _primaryMessageProcessor = CreatePrimaryMessageProcessor(primarySource);
            AttachPrimaryMessageHandler(recognizeClient);
            // Keeps the running capture manager when its source already matches, so capture
            // resumes without a device restart.
            EnsurePrimaryCaptureManager(config, primarySource, isCombined);

            if (isCombined)
            {
                LogHelper.Log("[RecognizeService] Restarting secondary microphone pipeline after STT failover reconnect");
                _secondaryPipeline = CreateSecondaryPipeline();
                if (!await _secondaryPipeline.StartAsync(config, _disconnectedHandler, _sessionController).ConfigureAwait(false))
                {
                    LogHelper.Log("[RecognizeService] Failed to restart secondary microphone STT pipeline after failover reconnect");
                }
            }

            // Audio captured while reconnecting is discarded, so the new loop starts from live
            // audio and not from a backlog.
            ClearSendQueue();
            LogHelper.Log("[RecognizeService] Cleared primary audio send queue after STT failover reconnect");
            StartSendQueueProcessor();
            LogHelper.Log("[RecognizeService] STT failover reconnect completed. host=" + ServerUriManager.RestServerUri);
        }
        catch (Exception ex)
        {
            LogHelper.Log("[RecognizeService] STT failover reconnect error: " + ex.Message, ex);
            OnError?.Invoke(ex);
            await StopAsyncSafe(reason).ConfigureAwait(false);
        }
        finally
        {
            // Released in every case, including early returns, so a later disconnect can recover.
            _reconnectGate.Release();
        }
    }

    private void DisposeCurrentRecognizeClient()
    {
        var recognizeClient = _recognizeClient;
        _recognizeClient = null;
        if (recognizeClient == null)
        {
            return;
        }

        if (_disconnectedHandler != null)
        {
            recognizeClient.OnDisconnected -= _disconnectedHandler;
        }

        try
        {
            recognizeClient.Dispose();
        }
        catch (Exception ex)
        {
            LogHelper.Log("[RecognizeService] Recognize client cleanup before reconnect failed: " + ex.Message, ex);
        }
    }


    /// <summary>
    /// Does nothing once a stop is under way. A blank reason is replaced by a translated default
    /// for the controller, but only a non-blank reason is shown in chat.
    /// </summary>
    private async Task StopAsyncSafe(string? reason = null)
    {
        if (_isStopping) return;

        try
        {
            await _sessionController.StopAsync(
                false,
                string.IsNullOrWhiteSpace(reason)
                    ? TranslationManager.TranslateUiText("Соединение с сервером было закрыто")
                    : reason).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogHelper.Log("StopAsyncSafe error: " + ex.Message);
        }

        if (!string.IsNullOrWhiteSpace(reason))
        {
            _chatMessageHandler.ShowSystemMessage(reason, SystemMessageType.Error);
        }
    }

    /// <summary>
    /// The semaphore is drained down to zero as well, so its count matches the now empty queue. For
    /// example, five queued chunks leave a count of five, and five Wait(0) calls take it to zero.
    /// </summary>
    private void ClearSendQueue()
    {
        lock (_sendQueue)
        {
            _sendQueue.Clear();
            _sendQueueEnqueuedAtTicks.Clear();
            _queuedAudioBytes = 0;
            while (_queueSignal.Wait(0))
            {
                // Drain pending markers after clearing queued audio.
            }
        }
    }

    /// <summary>
    /// The queue state is read under the lock, but the lag check and the Release run outside it.
    /// Release comes after Enqueue, so a woken loop finds the chunk.
    /// </summary>
    private void EnqueueAudioChunk(byte[] data)
    {
        long queuedAudioBytes;
        long oldestEnqueuedTicks;
        lock (_sendQueue)
        {
            var enqueuedAt = DateTime.UtcNow.Ticks;
            _sendQueue.Enqueue(data);
            _sendQueueEnqueuedAtTicks.Enqueue(enqueuedAt);
            _queuedAudioBytes += data.Length;
            queuedAudioBytes = _queuedAudioBytes;
            // The head of the timestamp queue is the oldest waiting chunk. Since a chunk was just
            // enqueued, the count is at least one here.
            oldestEnqueuedTicks = _sendQueueEnqueuedAtTicks.Count > 0
                ? _sendQueueEnqueuedAtTicks.Peek()
                : 0;
        }

        _sendQueueLagMonitor.CheckQueue(queuedAudioBytes, oldestEnqueuedTicks);
        _queueSignal.Release();
    }

    /// <summary>
    /// Sends one chunk per signal. A signal that finds an empty queue is skipped with continue
    /// rather than ending the loop.
    /// </summary>
    private async Task ProcessSendQueueAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested && _recognizeClient?.IsConnected == true)
        {
            try
            {
                await _queueSignal.WaitAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            byte[]? data = null;
            long enqueuedAt = 0;
            long remainingAfterDequeueBytes = 0;
            lock (_sendQueue)
            {
                if (_sendQueue.Count > 0)
                {
                    data = _sendQueue.Dequeue();
                    enqueuedAt = _sendQueueEnqueuedAtTicks.Count > 0
                        ? _sendQueueEnqueuedAtTicks.Dequeue()
                        : 0;
                    // Clamped at zero so the byte count never goes negative.
                    _queuedAudioBytes = Math.Max(0, _queuedAudioBytes - data.Length);
                    remainingAfterDequeueBytes = _queuedAudioBytes;
                }
            }

            if (data == null)
            {
                continue;
            }

            // Reports how long the chunk waited and how many bytes are still queued.
            _sendQueueLagMonitor.CheckDequeuedChunk(enqueuedAt, remainingAfterDequeueBytes);
            try
            {
                // One read of the field: a reconnect or stop may replace or clear it meanwhile.
                var client = _recognizeClient;
                // When the client is missing or not connected, the chunk is dropped with a warning
                // instead of being put back in the queue.
                if (!_isStopping && client?.IsConnected == true)
                {
                    await client.SendAudioAsync(data, token).ConfigureAwait(false);
                }
                else if (!_isStopping)
                {
                    _sendQueueLagMonitor.WarnConnectionIssue("STT WebSocket is not connected while sending audio.");
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (!_isStopping)
            {
                LogHelper.Log("Error sending audio: " + ex.Message);
                _sendQueueLagMonitor.WarnConnectionIssue(ex.Message);
                OnError?.Invoke(ex);
            }
        }
    }

    /// <summary>
    /// Writes only if SaveAudioSessions is on at stop time. The chunks are taken and cleared under
    /// the lock, so a second call writes nothing.
    /// </summary>
    private async Task SaveAudioToFile()
    {
        if (!AppState.RuntimeConfig.SaveAudioSessions)
        {
            return;
        }

        try
        {
            List<byte[]>? chunksToSave = null;
            lock (_audioChunksLock)
            {
                if (_allAudioChunks.Count == 0) return;
                chunksToSave = new List<byte[]>(_allAudioChunks);
                _allAudioChunks.Clear();
            }

            // Joins the chunks in capture order. For example, three chunks of 3,200 bytes give
            // 9,600 bytes, which is 0.3 seconds at 32,000 bytes per second.
            var totalLength = chunksToSave.Sum(chunk => chunk.Length);
            var allBytes = new byte[totalLength];
            var offset = 0;
            foreach (var chunk in chunksToSave)
            {
                Buffer.BlockCopy(chunk, 0, allBytes, offset, chunk.Length);
                offset += chunk.Length;
            }

            UserDataPaths.CreateDirectory(UserDataPaths.RecordsDirectory);
            // The file name comes from local time to the second, and FileMode.Create overwrites an
            // existing file of the same name.
            var filePath = Path.Combine(
                UserDataPaths.RecordsDirectory,
                $"recording_{DateTime.Now:yyyyMMdd_HHmmss}.wav");

            // Runs the file write on the thread pool so the caller's thread is not blocked.
            await Task.Run(() =>
            {
                using var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
                using var writer = new WaveFileWriter(fileStream, _waveFormat);
                writer.Write(allBytes, 0, allBytes.Length);
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogHelper.Log("Error saving WAV: " + ex.Message);
            OnError?.Invoke(ex);
        }
    }
}
