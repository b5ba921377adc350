/*
 * Records microphone audio in memory for a manual multi-language recognition and sends it as one
 * WAV upload when stopped. Start resets state and begins capture. Each captured chunk is copied
 * into a list under a lock until a byte limit taken from the config is reached; a notice is then
 * shown and the owner is asked to stop through the stopSession callback. StopAsync ends capture,
 * takes the collected chunks and builds a 16 kHz 16-bit mono WAV. It uploads that WAV and passes
 * any non-blank text to the chat handler as a final recognition. The status callbacks show the
 * recording and recognizing phases and hide the status at the end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ChatWindow.Localization;
using Melvalin.Avalonia.Audio;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using NAudio.Wave;

namespace Melvalin.Avalonia.Recognize
{
    internal sealed class ManualMultilangRecognizeSession : IDisposable
    {
        private readonly AvaloniaChatMessageHandler _chatMessageHandler;
        private readonly ITemplateProvider _templateProvider;
        private readonly SttRestService _sttRestService = new();
        private readonly Action<string> _recordingStatusUpdater;
        private readonly Action _recordingStatusHider;
        /// <summary>
        /// Called with a reason string to ask the owner to stop when the length limit is hit.
        /// </summary>
        private readonly Func<string, Task> _stopSession;

        private AudioCaptureManager? _audioCaptureManager;
        private readonly List<byte[]> _audioChunks = new();
        /// <summary>
        /// Guards the chunk list, byte count, limit flag and limit, which the capture callback
        /// writes and Start and StopAsync reset.
        /// </summary>
        private readonly object _sync = new();
        private long _maxBytes;
        private long _totalBytes;
        /// <summary>
        /// Set once the length limit is hit; StopAsync turns it into TextFromRecognizeNow = false.
        /// </summary>
        private bool _recordTimeout;

        public ManualMultilangRecognizeSession(
            AvaloniaChatMessageHandler chatMessageHandler,
            ITemplateProvider templateProvider,
            Action<string> recordingStatusUpdater,
            Action recordingStatusHider,
            Func<string, Task> stopSession)
        {
            _chatMessageHandler = chatMessageHandler;
            _templateProvider = templateProvider;
            _recordingStatusUpdater = recordingStatusUpdater;
            _recordingStatusHider = recordingStatusHider;
            _stopSession = stopSession;
        }

        public bool IsRunning { get; private set; }

        public event Action<double>? AudioLevelAvailable;

        public void Start(RuntimeConfiguration config)
        {
            // Tears down any capture left from a previous Start before state is reset, so an old
            // capture can't add chunks to the new recording.
            StopCaptureOnly();
            lock (_sync)
            {
                _totalBytes = 0;
                _recordTimeout = false;
                _audioChunks.Clear();
                // The limit is in bytes at 32000 bytes per second, with at least 1 second. For
                // example, 60 s gives 1,920,000 bytes, and 0 or a negative value gives 32000.
                _maxBytes = Math.Max(1, config.MultiLangManualMaxRecordTimeSec) * 16000L * 2;
            }

            try
            {
                _audioCaptureManager = new AudioCaptureManager(config);
                // Handlers are attached before Start so that no early chunk is missed.
                _audioCaptureManager.AudioChunkAvailable += OnAudioChunkAvailable;
                _audioCaptureManager.AudioLevelAvailable += ForwardAudioLevel;
                _audioCaptureManager.Start();
                IsRunning = true;
                _recordingStatusUpdater?.Invoke(TranslationManager.GetUiTranslation("status_recording_audio"));
            }
            catch
            {
                // On failure, the partly built capture is unhooked and disposed, and the exception
                // goes on to the caller.
                StopCaptureOnly();
                throw;
            }
        }

        public async Task StopAsync()
        {
            // Capture stops first so that no more chunks arrive while the list is taken.
            StopCaptureOnly();

            List<byte[]> chunks;
            bool requestAnswer;
            lock (_sync)
            {
                // The list is copied and cleared under the lock; the upload then works on this
                // snapshot without holding the lock.
                chunks = new List<byte[]>(_audioChunks);
                _audioChunks.Clear();
                _totalBytes = 0;
                // After an auto-stop by limit the audio is still uploaded, but the text is passed
                // with TextFromRecognizeNow set to false.
                requestAnswer = !_recordTimeout;
                _recordTimeout = false;
            }

            // With nothing recorded, the status is hidden and no upload is made.
            if (chunks.Count == 0)
            {
                _recordingStatusHider?.Invoke();
                return;
            }

            _recordingStatusUpdater?.Invoke(TranslationManager.GetUiTranslation("status_recognizing"));
            try
            {
                byte[] wavBytes = BuildWavFileFromChunks(chunks);
                string result = await _sttRestService.UploadManualRecognizeAsync(wavBytes, _templateProvider).ConfigureAwait(false);
                // A blank result ends the call quietly, and the finally block still hides the
                // status.
                if (string.IsNullOrWhiteSpace(result))
                {
                    return;
                }

                _chatMessageHandler.TextFromRecognizeNow = requestAnswer;
                _chatMessageHandler.UseKnowledgeFromRecognizeNow = null;
                // The result is handled on the UI thread, and that work is awaited before the
                // status is hidden.
                await UiSafe.DoAndWaitAsync(() => _chatMessageHandler.HandleSpeechRecognizeFinal(new SpeechRecognizeResultMessage
                {
                    Type = "final",
                    Alternatives = new List<string> { result }
                }, false)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any failure in building, uploading or handling is logged and shown as an error
                // message instead of propagating.
                LogHelper.Log("Manual multilang recognize failed: " + ex.Message, ex);
                _chatMessageHandler.ShowSystemMessage(
                    TranslationManager.GetUiTranslation("error_voice_recognition") + ": " + ex.Message,
                    SystemMessageType.Error);
            }
            finally
            {
                _recordingStatusHider?.Invoke();
            }
        }

        public void Dispose()
        {
            StopCaptureOnly();
        }

        private void OnAudioChunkAvailable(byte[] chunk)
        {
            if (chunk.Length == 0)
            {
                return;
            }

            bool hitLimit = false;
            lock (_sync)
            {
                // A copy is stored so that later changes to the passed array don't alter the
                // recording.
                _audioChunks.Add((byte[])chunk.Clone());
                _totalBytes += chunk.Length;
                // The !_recordTimeout check makes the limit fire once per recording; chunks keep
                // being added until capture actually stops.
                if (_totalBytes >= _maxBytes && !_recordTimeout)
                {
                    _recordTimeout = true;
                    _totalBytes = 0;
                    hitLimit = true;
                }
            }

            if (!hitLimit)
            {
                return;
            }

            // The notice and the stop request run outside the lock.
            _chatMessageHandler.ShowSystemMessage(
                TranslationManager.GetUiTranslation("record_auto_stop_by_limit"),
                SystemMessageType.Default);
            if (_stopSession != null)
            {
                // The stop is started without being awaited, so the capture callback returns at
                // once.
                SafeTask.FireAndForget(
                    () => _stopSession("Manual multilang record length limit reached"),
                    "ManualMultilangRecognizeSession.StopSession");
            }
        }

        private void ForwardAudioLevel(double level)
        {
            AudioLevelAvailable?.Invoke(level);
        }

        private void StopCaptureOnly()
        {
            // Can be called repeatedly: once the manager is null, a call only resets IsRunning.
            IsRunning = false;
            if (_audioCaptureManager == null)
            {
                return;
            }

            // Handlers are removed before Stop so the session gets no further chunks or levels
            // from this manager.
            _audioCaptureManager.AudioChunkAvailable -= OnAudioChunkAvailable;
            _audioCaptureManager.AudioLevelAvailable -= ForwardAudioLevel;
            _audioCaptureManager.Stop();
            _audioCaptureManager.Dispose();
            _audioCaptureManager = null;
        }

        private static byte[] BuildWavFileFromChunks(IEnumerable<byte[]> chunks)
        {
            using var ms = new MemoryStream();
            // The format matches the 32000 bytes per second used for the limit: 16000 samples per
            // second, 16 bits, one channel.
            using (var writer = new WaveFileWriter(ms, new WaveFormat(16000, 16, 1)))
            {
                foreach (var chunk in chunks)
                {
                    writer.Write(chunk, 0, chunk.Length);
                }

                // Flush pushes the written data into ms before its bytes are copied, while the
                // writer is still open.
                writer.Flush();
                return ms.ToArray();
            }
        }
    }
}
