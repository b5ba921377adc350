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
        // Stderr is read in the background while stdout is read to its end, so neither pipe
        // can fill up and block both processes.
        var stderrTask = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEnd();
        var stderr = stderrTask.Result;
        process.WaitForExit();

        if (process.ExitCode == 0)
        {
            return;
        }

        var details = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
        throw new InvalidOperationException($"{Path.GetFileName(fileName)} завершился с ошибкой: {details.Trim()}");
    }
}
