namespace Melvalin.Avalonia.Services;

internal static class LogTailHelper
{
    /// <summary>
    /// The last lines of this run's log: from the in-memory buffer, or from the log file when the
    /// buffer is empty; null when neither has any.
    /// </summary>
    public static string? TryGetLastLogLines(int lineCount)
    {
        var fromBuffer = LogHelper.GetLastLogLinesFromBuffer(lineCount);
        if (!string.IsNullOrEmpty(fromBuffer))
            return fromBuffer;

        try
        {
            if (!File.Exists(LogHelper.CurrentLogFile))
                return null;

            var lines = File.ReadLines(LogHelper.CurrentLogFile).TakeLast(lineCount).ToArray();
            return lines.Length == 0 ? null : string.Join(Environment.NewLine, lines);
        }
        catch (IOException)
        {
            return null;
        }
    }
}
