/*
 * Reads Windows hardware identifiers through WMI queries on Win32_BaseBoard, Win32_Processor,
 * Win32_DiskDrive and Win32_ComputerSystemProduct, each selecting one property through
 * QueryFirstValue. CollectFingerprintAsync gathers the four values plus a VM type on a thread-pool
 * thread at lowered priority. It logs the time taken and which values were present, but not the
 * values themselves. The platform check also accepts Linux, matching how ComputerDataUtils chooses
 * this provider.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Threading.Tasks;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Utils
{
    internal sealed partial class WindowsComputerFingerprintProvider : IComputerFingerprintProvider
    {
        /// <summary>
        /// Shared singleton; the constructor is private.
        /// </summary>
        public static readonly WindowsComputerFingerprintProvider Instance = new();

        private WindowsComputerFingerprintProvider()
        {
        }

        public Task<ComputerFingerprint> CollectFingerprintAsync()
        {
            EnsureWindows();

            return Task.Run(() => ComputerDataUtils.RunWithLowerPriority(() =>
            {
                var stopwatch = Stopwatch.StartNew();
                var motherboardSerial = GetMotherboardSerial();
                var processorId = GetProcessorId();
                var diskSerialNumber = GetDiskSerialNumber();
                var systemUuid = GetSystemUuid();
                var vmType = GetVirtualMachineType();
                // Unlike the macOS path, the fingerprint record is built before the stopwatch
                // stops, and the VM type feeds both the record and the vmDetected log field.
                var fingerprint = new ComputerFingerprint(motherboardSerial, processorId, diskSerialNumber, systemUuid, vmType);
                stopwatch.Stop();

                LogHelper.Log(
                    "[SystemInfo] WMI fingerprint collected " +
                    $"in {stopwatch.ElapsedMilliseconds} ms. " +
                    $"mb={ComputerDataUtils.HasValue(fingerprint.MotherboardSerial)}, " +
                    $"cpu={ComputerDataUtils.HasValue(fingerprint.ProcessorId)}, " +
                    $"disk={ComputerDataUtils.HasValue(fingerprint.DiskSerialNumber)}, " +
                    $"uuid={ComputerDataUtils.HasValue(fingerprint.SystemUuid)}, " +
                    $"vmDetected={fingerprint.VmDetected}, " +
                    $"vmType={fingerprint.VirtualMachineType ?? "none"}");

                return fingerprint;
            }));
        }

        public bool IsRunningInVirtualMachine()
        {
            EnsureWindows();
            var vmType = GetVirtualMachineType();
            // A null VM type means a physical machine; any other value means a VM and is shown in
            // the log.
            LogHelper.Log(vmType == null
                ? "[SystemInfo] VM detection: physical machine"
                : "[SystemInfo] VM detection: virtual machine detected (" + vmType + ")");

            return vmType != null;
        }

        public Task<bool> IsRunningInVirtualMachineAsync()
        {
            EnsureWindows();
            // The sync method is passed as the delegate, so the VM check runs off the caller's
            // thread at BelowNormal priority.
            return Task.Run(() => ComputerDataUtils.RunWithLowerPriority(IsRunningInVirtualMachine));
        }

        public static string GetMotherboardSerial()
        {
            EnsureWindows();
            // The arguments are the WQL query, the property it selects, and a readable label.
            return QueryFirstValue("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber", "Motherboard serial");
        }

        public static string GetProcessorId()
        {
            EnsureWindows();
            return QueryFirstValue("SELECT ProcessorId FROM Win32_Processor", "ProcessorId", "Processor id");
        }

        public static string GetDiskSerialNumber()
        {
            EnsureWindows();
            return QueryFirstValue("SELECT SerialNumber FROM Win32_DiskDrive", "SerialNumber", "Disk serial");
        }

        public static string GetSystemUuid()
        {
            EnsureWindows();
            return QueryFirstValue(
                "SELECT UUID FROM Win32_ComputerSystemProduct",
                "UUID",
                "System UUID");
        }

        private static void EnsureWindows()
        {
            if (!OperatingSystem.IsWindows() && !OperatingSystem.IsLinux())
                throw new PlatformNotSupportedException("Windows computer fingerprint provider can be used only on Windows.");
        }
    }
}
