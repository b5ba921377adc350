/*
 * Static logger that writes each line to the console and appends it to one file per process run,
 * in a log folder under the application's base directory. The static constructor runs once before
 * first use: it creates the folder and names the file after the process start time, so all calls
 * in one run share that file. The four public level methods all go through WriteLog, which formats
 * the line and writes it inside one lock so lines from different threads do not interleave.
 */
using System;
using System.Globalization;
using System.IO;
using System.Diagnostics;

namespace CyroBex.Utils;

/// <summary>
/// Простой логгер. Пишет сообщения в консоль и в файл <c>log/app_yyyy-MM-dd_HH-mm-ss.log</c>
/// рядом с исполняемым файлом.
/// </summary>
public static class Logger
{
    private enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }

    private static readonly object _sync = new();
    private static readonly string BaseDir;
    private static readonly string LogDir;
    private static readonly string LogPath;

    static Logger()
    {
        BaseDir = AppContext.BaseDirectory;
        LogDir = Path.Combine(BaseDir, "log");
        Directory.CreateDirectory(LogDir);

        // The process start time, not the current time, fixes the file name for the whole run.
        var startTime = Process.GetCurrentProcess().StartTime;
        var startStamp = startTime.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
        LogPath = Path.Combine(LogDir, $"app_{startStamp}.log");
    }

    public static void Debug(string message, Exception? ex = null) =>
        WriteLog(LogLevel.Debug, message, ex);

    public static void Info(string message, Exception? ex = null) =>
        WriteLog(LogLevel.Info, message, ex);

    public static void Warning(string message, Exception? ex = null) =>
        WriteLog(LogLevel.Warning, message, ex);

    public static void Error(string message, Exception? ex = null) =>
        WriteLog(LogLevel.Error, message, ex);

    private static void WriteLog(LogLevel level, string message, Exception? ex)
    {
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        var levelText = level.ToString().ToUpperInvariant();

        var logText = $"[{timestamp}] [{levelText}] {message}";
        if (ex != null)
        {
            logText += Environment.NewLine + ex;
        }

        lock (_sync)
        {
            Console.WriteLine(logText);
            // A failed file write is reported only on the console and does not propagate to the
            // caller.
            try
            {
                File.AppendAllText(LogPath, logText + Environment.NewLine);
            }
            catch
            {
                Console.WriteLine($"[{timestamp}] [{LogLevel.Error.ToString().ToUpperInvariant()}] Не удалось записать лог в файл: " + LogPath);
            }
        }
    }

    public static string CurrentLogFile => LogPath;
}
