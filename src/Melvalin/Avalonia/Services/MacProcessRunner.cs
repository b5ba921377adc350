using System;
using System.Diagnostics;
using System.IO;

namespace Melvalin.Avalonia.Services;

internal static class MacProcessRunner
{
    /// <summary>
    /// Runs a program with the given arguments and waits for it to finish. A nonzero exit code
    /// throws with the program's stderr, or its stdout when stderr is blank.
    /// </summary>
    public static void RunOrThrow(string fileName, params string[] arguments)
    {
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo
        {
            FileName = fileName,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var argument in arguments)
        {
            process.StartInfo.ArgumentList.Add(argument);
        }

        process.Start();
        // Stdout is read to its end before stderr is read. A child that fills the stderr pipe
        // while stdout is still open can block both processes.
        var stdout = process.StandardOutput.ReadToEnd();
        var stderr = process.StandardError.ReadToEnd();
        process.WaitForExit();

        if (process.ExitCode == 0)
        {
            return;
        }

        var details = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
        throw new InvalidOperationException($"{Path.GetFileName(fileName)} завершился с ошибкой: {details.Trim()}");
    }
}
