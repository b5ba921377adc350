using System;
using System.Management;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Utils
{
    internal sealed partial class WindowsComputerFingerprintProvider
    {
        /// <summary>
        /// Markers are checked in this order and the first match wins. The text "Virtual Machine"
        /// is reported as Hyper-V.
        /// </summary>
        private static readonly (string Marker, string Name)[] VirtualMachineMarkers =
        [
            ("VMware", "VMware"),
            ("VirtualBox", "VirtualBox"),
            ("Virtual Machine", "Hyper-V"),
            ("QEMU", "QEMU"),
            ("KVM", "KVM"),
            ("Xen", "Xen"),
            ("Parallels", "Parallels")
        ];

        /// <summary>
        /// The hypervisor's name when the computer's manufacturer or model names one; null on a
        /// physical machine.
        /// </summary>
        public static string? GetVirtualMachineType()
        {
            EnsureWindows();
            // Manufacturer and model are joined with a space, so a marker may appear in either. A
            // failed query contributes N/A to the text.
            var description =
                QueryFirstValue("SELECT Manufacturer FROM Win32_ComputerSystem", "Manufacturer", "Computer manufacturer") + " " +
                QueryFirstValue("SELECT Model FROM Win32_ComputerSystem", "Model", "Computer model");
            foreach (var (marker, name) in VirtualMachineMarkers)
            {
                if (description.Contains(marker, StringComparison.OrdinalIgnoreCase))
                    return name;
            }

            return null;
        }

        /// <summary>
        /// The first non-blank value of the property, trimmed; "N/A" when there is none or WMI fails.
        /// </summary>
        private static string QueryFirstValue(string query, string propertyName, string label)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(query);
                // Only the first non-blank value counts, and later instances are not read.
                foreach (var item in searcher.Get())
                {
                    // Each management object is disposed, including the one whose value is
                    // returned.
                    using (item)
                    {
                        var value = item[propertyName]?.ToString()?.Trim();
                        if (!string.IsNullOrWhiteSpace(value))
                            return value;
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is logged under the label and the caller gets NotAvailable.
                LogHelper.Log($"[SystemInfo] {label} query failed: {ex.Message}");
            }

            return ComputerDataUtils.NotAvailable;
        }
    }
}
