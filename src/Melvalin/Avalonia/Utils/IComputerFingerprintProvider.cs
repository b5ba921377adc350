/*
 * Collects a computer fingerprint asynchronously and checks for a virtual machine, synchronously
 * or asynchronously.
 */
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Utils
{
    interface IComputerFingerprintProvider
    {
        Task<ComputerFingerprint> CollectFingerprintAsync();

        bool IsRunningInVirtualMachine();

        Task<bool> IsRunningInVirtualMachineAsync();
    }
}
