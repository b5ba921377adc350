namespace Melvalin.Avalonia.Utils
{
    /// <summary>
    /// Hardware values of this computer; a value that could not be read is "N/A".
    /// </summary>
    internal sealed record ComputerFingerprint(
        string MotherboardSerial,
        string ProcessorId,
        string DiskSerialNumber,
        string SystemUuid,
        string? VirtualMachineType)
    {
        public bool VmDetected => VirtualMachineType != null;
    }
}
