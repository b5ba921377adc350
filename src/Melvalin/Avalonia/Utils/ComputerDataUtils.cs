/*
 * Picks a fingerprint provider for the running OS and forwards hardware queries to it. Windows and
 * Linux get the WMI-based provider, macOS gets the ioreg/sysctl one, and any other OS throws
 * PlatformNotSupportedException. The motherboard serial, processor id and system UUID are
 * normalized and hashed with HMAC-SHA256 into a lowercase hex system id. The "N/A" sentinel marks
 * values that could not be read, and RunWithLowerPriority lowers the calling thread's priority
 * while a collection runs.
 */
using System;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Utils
{
    internal static class ComputerDataUtils
    {
        internal const string NotAvailable = "N/A";

        public static Task<ComputerFingerprint> CollectFingerprintAsync()
        {
            return CreateProvider().CollectFingerprintAsync();
        }

        /// <summary>
        /// These single-value getters call the static provider methods directly and accept only
        /// Windows and macOS, so unlike CreateProvider they throw on Linux.
        /// </summary>
        public static string GetMotherboardSerial()
        {
            if (OperatingSystem.IsWindows())
                return WindowsComputerFingerprintProvider.GetMotherboardSerial();

            if (OperatingSystem.IsMacOS())
                return MacComputerFingerprintProvider.GetMotherboardSerial();

            throw new PlatformNotSupportedException("Motherboard serial collection is supported only on Windows and macOS.");
        }

        public static string GetProcessorId()
        {
            if (OperatingSystem.IsWindows())
                return WindowsComputerFingerprintProvider.GetProcessorId();

            if (OperatingSystem.IsMacOS())
                return MacComputerFingerprintProvider.GetProcessorId();

            throw new PlatformNotSupportedException("Processor id collection is supported only on Windows and macOS.");
        }

        public static string GetDiskSerialNumber()
        {
            if (OperatingSystem.IsWindows())
                return WindowsComputerFingerprintProvider.GetDiskSerialNumber();

            if (OperatingSystem.IsMacOS())
                return MacComputerFingerprintProvider.GetDiskSerialNumber();

            throw new PlatformNotSupportedException("Disk serial collection is supported only on Windows and macOS.");
        }

        public static string GetSystemUuid()
        {
            if (OperatingSystem.IsWindows())
                return WindowsComputerFingerprintProvider.GetSystemUuid();

            if (OperatingSystem.IsMacOS())
                return MacComputerFingerprintProvider.GetSystemUuid();

            throw new PlatformNotSupportedException("System UUID collection is supported only on Windows and macOS.");
        }

        /// <summary>
        /// Returns null when the fingerprint is null, the key is blank, or all three hashed values
        /// are missing or "N/A". The disk serial and VM type never enter the hash.
        /// </summary>
        public static string? CreateProtectedSystemId(ComputerFingerprint fingerprint, string secretKey)
        {
            if (fingerprint == null || string.IsNullOrWhiteSpace(secretKey) || !HasAnyHardwareValue(fingerprint))
                return null;

            // Each part is written as name:length:value, and the parts are joined by newlines. For
            // example, serial " abc " becomes "mb:3:ABC", and a missing CPU id becomes
            // "cpu:3:N/A".
            var baseString = string.Join(
                '\n',
                FormatFingerprintPart("mb", fingerprint.MotherboardSerial),
                FormatFingerprintPart("cpu", fingerprint.ProcessorId),
                FormatFingerprintPart("uuid", fingerprint.SystemUuid));
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey));
            var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(baseString));
            // The 32-byte hash becomes 64 lowercase hex characters.
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// Both VM checks go to the provider from CreateProvider, and the macOS provider always
        /// answers false.
        /// </summary>
        public static bool IsRunningInVirtualMachine()
        {
            return CreateProvider().IsRunningInVirtualMachine();
        }

        public static Task<bool> IsRunningInVirtualMachineAsync()
        {
            return CreateProvider().IsRunningInVirtualMachineAsync();
        }

        /// <summary>
        /// VM type is exposed only on Windows; Linux and macOS throw here.
        /// </summary>
        public static string? GetVirtualMachineType()
        {
            if (OperatingSystem.IsWindows())
                return WindowsComputerFingerprintProvider.GetVirtualMachineType();

            throw new PlatformNotSupportedException("VM type detection is supported only on Windows.");
        }

        /// <summary>
        /// Reports only "present" or "missing", so log lines carry no hardware values. Unlike
        /// IsHardwareValuePresent it does not trim, so " N/A " counts as present.
        /// </summary>
        internal static string HasValue(string? value)
        {
            return !string.IsNullOrWhiteSpace(value) && !string.Equals(value, NotAvailable, StringComparison.OrdinalIgnoreCase)
                ? "present"
                : "missing";
        }

        private static bool HasAnyHardwareValue(ComputerFingerprint fingerprint)
        {
            return IsHardwareValuePresent(fingerprint.MotherboardSerial)
                || IsHardwareValuePresent(fingerprint.ProcessorId)
                || IsHardwareValuePresent(fingerprint.SystemUuid);
        }

        /// <summary>
        /// Null, whitespace, and "N/A" in any case, with or without surrounding spaces, all count
        /// as absent.
        /// </summary>
        private static bool IsHardwareValuePresent(string? value)
        {
            return !string.IsNullOrWhiteSpace(value) && !string.Equals(value.Trim(), NotAvailable, StringComparison.OrdinalIgnoreCase);
        }

        private static string FormatFingerprintPart(string name, string? value)
        {
            var normalizedValue = NormalizeFingerprintValue(value);
            return $"{name}:{normalizedValue.Length}:{normalizedValue}";
        }

        private static string NormalizeFingerprintValue(string? value)
        {
            // The null-forgiving operator relies on IsHardwareValuePresent having already rejected
            // null.
            return IsHardwareValuePresent(value)
                ? value!.Trim().ToUpperInvariant()
                : NotAvailable;
        }

        /// <summary>
        /// Runs the action on the current thread at BelowNormal priority and restores the previous
        /// priority afterwards, even if the action throws. Errors while reading or setting the
        /// priority are swallowed. If lowering fails, nothing is restored and the action still runs
        /// at the old priority.
        /// </summary>
        internal static T RunWithLowerPriority<T>(Func<T> action)
        {
            var currentThread = Thread.CurrentThread;
            var priorityChanged = false;
            var previousPriority = ThreadPriority.Normal;

            try
            {
                previousPriority = currentThread.Priority;
                currentThread.Priority = ThreadPriority.BelowNormal;
                priorityChanged = true;
            }
            catch
            {
            }

            try
            {
                return action();
            }
            finally
            {
                if (priorityChanged)
                {
                    try
                    {
                        currentThread.Priority = previousPriority;
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the shared singleton instances rather than creating a provider per call.
        /// </summary>
        private static IComputerFingerprintProvider CreateProvider()
        {
            // Linux stands in for the Windows host and takes its provider.
            if (OperatingSystem.IsWindows() || OperatingSystem.IsLinux())
                return WindowsComputerFingerprintProvider.Instance;

            if (OperatingSystem.IsMacOS())
                return MacComputerFingerprintProvider.Instance;

            throw new PlatformNotSupportedException("Computer fingerprint collection is supported only on Windows and macOS.");
        }
    }
}
