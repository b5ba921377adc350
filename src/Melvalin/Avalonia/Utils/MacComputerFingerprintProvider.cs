/*
 * Reads macOS hardware identifiers by running ioreg and sysctl from fixed paths and parsing their
 * text output. Each getter goes through QueryFirstValue, which logs any timeout, nonzero exit or
 * parse failure and returns "N/A", so one failed query does not stop the others.
 * CollectFingerprintAsync runs the four queries in sequence on a thread-pool thread at lowered
 * priority, logs only which values were found, and never reports a VM. Each entry point first
 * checks that the OS is macOS.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Utils
{
    internal sealed class MacComputerFingerprintProvider : IComputerFingerprintProvider
    {
        /// <summary>
        /// Single shared instance; the private constructor prevents others, and the type holds no
        /// per-instance state.
        /// </summary>
        public static readonly MacComputerFingerprintProvider Instance = new();

        private const string IoregPath = "/usr/sbin/ioreg";
        private const string SysctlPath = "/usr/sbin/sysctl";
        /// <summary>
        /// Each child process gets 5000 ms before it is killed.
        /// </summary>
        private const int CommandTimeoutMilliseconds = 5000;
        /// <summary>
        /// Each pattern captures the quoted value that follows a quoted key and an equals sign; the
        /// value cannot contain a quote. Only the first match in the output is used.
        /// </summary>
        private static readonly Regex PlatformSerialRegex = new(
            "\"IOPlatformSerialNumber\"\\s*=\\s*\"(?<value>[^\"]+)\"",
            RegexOptions.Compiled);
        private static readonly Regex SystemUuidRegex = new(
            "\"IOPlatformUUID\"\\s*=\\s*\"(?<value>[^\"]+)\"",
            RegexOptions.Compiled);
        private static readonly Regex DiskSerialRegex = new(
            "\"Serial Number\"\\s*=\\s*\"(?<value>[^\"]+)\"",
            RegexOptions.Compiled);

        private MacComputerFingerprintProvider()
        {
        }

        public Task<ComputerFingerprint> CollectFingerprintAsync()
        {
            EnsureMacOS();

            // Task.Run keeps the blocking process waits off the caller's thread. The stopwatch
            // covers all four queries, including their child processes.
            return Task.Run(() => ComputerDataUtils.RunWithLowerPriority(() =>
            {
                var stopwatch = Stopwatch.StartNew();
                var motherboardSerial = GetMotherboardSerial();
                var processorId = GetProcessorId();
                var diskSerialNumber = GetDiskSerialNumber();
                var systemUuid = GetSystemUuid();
                stopwatch.Stop();

                LogHelper.Log(
                    "[SystemInfo] macOS fingerprint collected " +
                    $"in {stopwatch.ElapsedMilliseconds} ms. " +
                    $"mb={ComputerDataUtils.HasValue(motherboardSerial)}, " +
                    $"cpu={ComputerDataUtils.HasValue(processorId)}, " +
                    $"disk={ComputerDataUtils.HasValue(diskSerialNumber)}, " +
                    $"uuid={ComputerDataUtils.HasValue(systemUuid)}, " +
                    "vmDetected=False, vmType=none");

                // The VM type is passed as null, which matches the hard-coded vmDetected=False in
                // the log line.
                return new ComputerFingerprint(
                    motherboardSerial,
                    processorId,
                    diskSerialNumber,
                    systemUuid,
                    null);
            }));
        }

        /// <summary>
        /// No VM check is made on macOS; the result is always false.
        /// </summary>
        public bool IsRunningInVirtualMachine()
        {
            EnsureMacOS();
            LogHelper.Log("[SystemInfo] macOS VM detection skipped");
            return false;
        }

        public Task<bool> IsRunningInVirtualMachineAsync()
        {
            EnsureMacOS();
            // Returns an already completed task, because the sync version has no work to offload.
            return Task.FromResult(IsRunningInVirtualMachine());
        }

        public static string GetSystemUuid()
        {
            EnsureMacOS();
            // This getter and GetMotherboardSerial each run their own ioreg on
            // IOPlatformExpertDevice, so a full collection starts that process twice.
            return QueryFirstValue("System UUID", () => ExtractSystemUuid(RunIoreg("IOPlatformExpertDevice")));
        }

        public static string GetMotherboardSerial()
        {
            EnsureMacOS();
            return QueryFirstValue("Platform serial", () => ExtractPlatformSerial(RunIoreg("IOPlatformExpertDevice")));
        }

        public static string GetProcessorId()
        {
            EnsureMacOS();
            // The value is the CPU brand string printed by sysctl, not a hardware serial.
            return QueryFirstValue("Processor id", () => ExtractProcessorId(RunSysctl("machdep.cpu.brand_string")));
        }

        public static string GetDiskSerialNumber()
        {
            EnsureMacOS();
            return QueryFirstValue("Disk serial", () => ExtractDiskSerialNumber(RunIoreg("IOBlockStorageDevice")));
        }

        internal static string ExtractPlatformSerial(string ioregOutput)
        {
            return ExtractRegexValue(
                ioregOutput,
                PlatformSerialRegex,
                "macOS platform serial was not found in ioreg output.");
        }

        internal static string ExtractSystemUuid(string ioregOutput)
        {
            return ExtractRegexValue(
                ioregOutput,
                SystemUuidRegex,
                "macOS system UUID was not found in ioreg output.");
        }

        internal static string ExtractDiskSerialNumber(string ioregOutput)
        {
            return ExtractRegexValue(
                ioregOutput,
                DiskSerialRegex,
                "macOS disk serial was not found in ioreg output.");
        }

        internal static string ExtractProcessorId(string sysctlOutput)
        {
            // Trimming removes the line break that sysctl prints after the value.
            var value = sysctlOutput.Trim();
            if (string.IsNullOrWhiteSpace(value))
                throw new InvalidOperationException("macOS processor id is empty.");

            return value;
        }

        private static string ExtractRegexValue(string output, Regex regex, string missingMessage)
        {
            var match = regex.Match(output);
            if (!match.Success)
                throw new InvalidOperationException(missingMessage);

            // A value made only of spaces still matches the [^"]+ group, so the trimmed value is
            // checked again.
            var value = match.Groups["value"].Value.Trim();
            if (string.IsNullOrWhiteSpace(value))
                throw new InvalidOperationException(missingMessage);

            return value;
        }

        /// <summary>
        /// Any exception from the query is logged with its message and turned into NotAvailable,
        /// which HasValue and the system-id hash then treat as missing.
        /// </summary>
        private static string QueryFirstValue(string logName, Func<string> query)
        {
            try
            {
                return query();
            }
            catch (Exception ex)
            {
                LogHelper.Log($"[SystemInfo] macOS {logName} query failed: {ex.Message}", ex);
                return ComputerDataUtils.NotAvailable;
            }
        }

        private static string RunIoreg(string className)
        {
            // -r with -c prints the subtree rooted at each object of that class, and -d1 stops at
            // depth one, so the matched object's own properties are listed.
            return RunProcess(IoregPath, $"ioreg {className}", "-rd1", "-c", className);
        }

        private static string RunSysctl(string key)
        {
            // -n prints the value alone, without the key name.
            return RunProcess(SysctlPath, $"sysctl {key}", "-n", key);
        }

        private static string RunProcess(string fileName, string logName, params string[] arguments)
        {
            // UseShellExecute must be off for output redirection. Arguments go through
            // ArgumentList, so each one is passed as a single argument without manual quoting.
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                }
            };

            foreach (var argument in arguments)
                process.StartInfo.ArgumentList.Add(argument);

            process.Start();
            // Both streams are read asynchronously before waiting, so a child that fills one pipe
            // buffer cannot stall while this side waits for it to exit.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();

            // On timeout the process tree is killed, and the TimeoutException reaches
            // QueryFirstValue.
            if (!process.WaitForExit(CommandTimeoutMilliseconds))
            {
                TryKill(process);
                throw new TimeoutException($"{logName} timed out while collecting macOS fingerprint.");
            }

            var output = stdoutTask.GetAwaiter().GetResult();
            var error = stderrTask.GetAwaiter().GetResult();

            if (process.ExitCode == 0)
                return output;

            // The error text prefers stderr and falls back to stdout when stderr is blank.
            var details = string.IsNullOrWhiteSpace(error) ? output : error;
            throw new InvalidOperationException($"{logName} failed while collecting macOS fingerprint: {details.Trim()}");
        }

        private static void TryKill(Process process)
        {
            try
            {
                // Kill failures, for example when the process has already exited, are ignored so
                // the timeout exception is still thrown.
                process.Kill(entireProcessTree: true);
            }
            catch
            {
            }
        }

        private static void EnsureMacOS()
        {
            if (!OperatingSystem.IsMacOS())
                throw new PlatformNotSupportedException("macOS computer fingerprint provider can be used only on macOS.");
        }
    }
}
