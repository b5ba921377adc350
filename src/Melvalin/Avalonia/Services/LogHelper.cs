/*
 * Appends timestamped and sanitized log entries to one file per process run under the log
 * directory, and keeps the latest 500 entries in memory. Log and GetLastLogLinesFromBuffer take
 * the same lock, so reads of the buffer never see a half-trimmed queue. Any failure while logging
 * is swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Melvalin.Avalonia.Services;

internal static class LogHelper
{
    private const int MaxLogBufferSize = 500;

    private static readonly object Sync = new();
    private static readonly string LogDir = UserDataPaths.LogDirectory;
    /// <summary>
    /// The name is fixed from local time when the type initializes, so every call in one run writes
    /// the same file.
    /// </summary>
    private static readonly string LogPath = Path.Combine(
        LogDir,
        DateTime.Now.ToString("dd-MM-yyyy HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture) + ".log");

    /// <summary>
    /// Кольцевой буфер последних записей в памяти.
    /// Позволяет быстро получить последние строки без чтения файла.
    /// </summary>
    private static readonly Queue<string> LogBuffer = new();

    public static void Log(string message, Exception? exception = null)
    {
        try
        {
            lock (Sync)
            {
                // Called on every write, so a log directory deleted while running is recreated.
                UserDataPaths.CreateDirectory(LogDir);

                var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                var sanitizedMessage = SourcePathSanitizer.Sanitize(message);
                var line = $"{timestamp} {sanitizedMessage}";

                // The exception text follows on new lines, so one buffer entry may span several
                // text lines.
                if (exception is not null)
                {
                    var sanitizedException = SourcePathSanitizer.Sanitize(exception.ToString());
                    line += Environment.NewLine + sanitizedException;
                }

                File.AppendAllText(LogPath, line + Environment.NewLine, Encoding.UTF8);

                LogBuffer.Enqueue(line);
                // Oldest entries are dropped once the count passes 500.
                while (LogBuffer.Count > MaxLogBufferSize)
                {
                    LogBuffer.Dequeue();
                }
            }
        }
        catch
        {
            // best-effort logging
        }
    }

    public static string CurrentLogFile => LogPath;

    /// <summary>
    /// Возвращает последние N строк из буфера в памяти.
    /// Намного быстрее чтения всего файла.
    /// </summary>
    internal static string? GetLastLogLinesFromBuffer(int lineCount)
    {
        lock (Sync)
        {
            if (LogBuffer.Count == 0)
            {
                return null;
            }

            // lineCount counts buffer entries, not text lines; zero or a negative count gives an
            // empty array and therefore null.
            var lines = LogBuffer.TakeLast(lineCount).ToArray();
            return lines.Length == 0 ? null : string.Join(Environment.NewLine, lines);
        }
    }
}
