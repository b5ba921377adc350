/*
 * Rate-limits a user-facing "connection is slow" warning for speech-to-text audio upload. Callers
 * report the send queue state through CheckQueue, the wait of each sent chunk through
 * CheckDequeuedChunk, or a connection failure through WarnConnectionIssue. All three go through
 * Warn, which logs and shows a chat system message. Because the last-warning time is a static
 * field, a warning is shown at most once per 60 seconds across every instance.
 */
using System;
using System.Threading;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Recognize
{
    internal sealed class AudioSendQueueLagMonitor
    {
        private const double WarningThresholdSeconds = 3;
        /// <summary>
        /// Audio at 16000 samples per second with 2 bytes per sample gives 32000 bytes per second,
        /// which turns a queued byte count into seconds of audio.
        /// </summary>
        private const int AudioBytesPerSecond = 16000 * 2;

        /// <summary>Один показ «Интернет тормозит» на всё приложение (любой источник записи).</summary>
        private static readonly TimeSpan WarningInterval = TimeSpan.FromSeconds(60);
        /// <summary>
        /// UTC ticks of the last shown warning, shared by all instances; 0 means no warning has
        /// been shown yet.
        /// </summary>
        private static long _lastGlobalWarningTicks;

        private readonly AvaloniaChatMessageHandler _chatMessageHandler;
        private readonly string _logSource;

        public AudioSendQueueLagMonitor(AvaloniaChatMessageHandler chatMessageHandler, string logSource)
        {
            _chatMessageHandler = chatMessageHandler;
            _logSource = logSource;
        }

        public void CheckQueue(long queuedBytes, long oldestQueuedAtTicks)
        {
            if (queuedBytes <= 0)
            {
                return;
            }

            long now = DateTime.UtcNow.Ticks;
            double queuedSeconds = queuedBytes / (double)AudioBytesPerSecond;
            // The oldest chunk's age is clamped at 0 for a timestamp in the future, and it counts
            // as 0 when the timestamp is unset (<= 0).
            double oldestSeconds = oldestQueuedAtTicks > 0
                ? TimeSpan.FromTicks(Math.Max(0, now - oldestQueuedAtTicks)).TotalSeconds
                : 0;
            // Lag is the larger of queued audio length and oldest chunk age. For example, 96000
            // queued bytes is 3.0 s and warns even if the oldest chunk is fresh, while 64000 bytes
            // (2.0 s) with a 1 s old chunk stays silent.
            double lag = Math.Max(queuedSeconds, oldestSeconds);
            if (lag < WarningThresholdSeconds)
            {
                return;
            }

            Warn(
                $"STT audio send queue is lagging. queuedBytes={queuedBytes}, queuedAudioSeconds={queuedSeconds:F1}, " +
                $"oldestChunkSeconds={oldestSeconds:F1}");
        }

        public void CheckDequeuedChunk(long enqueuedAtTicks, long queuedBytesAfterDequeue)
        {
            if (enqueuedAtTicks <= 0)
            {
                return;
            }

            // Only the wait of this one dequeued chunk is judged; the remaining queue size is
            // passed to the log for context.
            double waitSeconds = TimeSpan.FromTicks(Math.Max(0, DateTime.UtcNow.Ticks - enqueuedAtTicks)).TotalSeconds;
            if (waitSeconds < WarningThresholdSeconds)
            {
                return;
            }

            Warn(
                $"STT audio chunk waited too long before send. chunkQueueSeconds={waitSeconds:F1}, " +
                $"queuedBytesAfterDequeue={queuedBytesAfterDequeue}");
        }

        public void WarnConnectionIssue(string? detail)
        {
            Warn("STT audio cannot be sent fast enough because connection is unavailable. " + (detail ?? string.Empty));
        }

        private void Warn(string logDetails)
        {
            long now = DateTime.UtcNow.Ticks;
            long last = Interlocked.Read(ref _lastGlobalWarningTicks);
            // A warning is skipped while less than 60 s have passed since the last shown one; the
            // very first warning passes because last is still 0.
            if (last > 0 && now - last < WarningInterval.Ticks)
            {
                return;
            }

            // Только один монитор и один UI-показ сбрасывают интервал предупреждения.
            if (Interlocked.CompareExchange(ref _lastGlobalWarningTicks, now, last) != last)
            {
                return;
            }

            // Only the caller that won the swap logs its details, so suppressed warnings leave no
            // log line.
            LogHelper.Log($"[{_logSource}] {logDetails}");
            _chatMessageHandler.ShowSystemMessage(
                ChatWindow.Localization.TranslationManager.TranslateUiText("Интернет или соединение с сервером тормозит, возможны задержки распознавания."),
                SystemMessageType.Warning);
        }
    }
}
