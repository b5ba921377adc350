using System.Runtime.InteropServices;
using System.Text;
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Core Audio devices that have input streams (microphones) or output streams (speakers); a
/// device's id is its UID.
/// </summary>
internal sealed class MacAudioDeviceProvider : IAudioDeviceProvider
{
    private const string CoreAudio = "/System/Library/Frameworks/CoreAudio.framework/CoreAudio";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const uint SystemObject = 1;
    private const uint PropertyDevices = 0x64657623; // 'dev#'
    private const uint PropertyStreams = 0x73746d23; // 'stm#'
    private const uint PropertyDeviceUid = 0x75696420; // 'uid '
    private const uint PropertyName = 0x6c6e616d; // 'lnam'
    private const uint ScopeGlobal = 0x676c6f62; // 'glob'
    private const uint ScopeInput = 0x696e7074; // 'inpt'
    private const uint ScopeOutput = 0x6f757470; // 'outp'
    private const uint ElementMain = 0;

    public IReadOnlyList<AudioDeviceOption> GetActiveDevices(AudioDeviceKind kind)
    {
        try
        {
            var scope = kind == AudioDeviceKind.Speaker ? ScopeOutput : ScopeInput;
            var result = new List<AudioDeviceOption>();
            foreach (var deviceId in GetDeviceIds())
            {
                if (GetPropertySize(deviceId, PropertyStreams, scope) == 0)
                    continue;

                var uid = GetStringProperty(deviceId, PropertyDeviceUid);
                if (!string.IsNullOrWhiteSpace(uid))
                    result.Add(new AudioDeviceOption { Id = uid, DisplayName = GetStringProperty(deviceId, PropertyName) ?? uid });
            }

            return result;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            LogHelper.Log($"Не удалось получить список аудиоустройств ({kind}): {ex.Message}", ex);
            return [];
        }
    }

    public string ResolveActiveDeviceId(AudioDeviceKind kind, string configuredDeviceId, string configuredDeviceName)
    {
        return AudioDeviceService.FindOptionByIdOrName(GetActiveDevices(kind), configuredDeviceId ?? string.Empty, configuredDeviceName)?.Id
               ?? string.Empty;
    }

    public bool IsActiveDeviceAvailable(AudioDeviceKind kind, string configuredDeviceId, string configuredDeviceName)
    {
        return !string.IsNullOrEmpty(ResolveActiveDeviceId(kind, configuredDeviceId, configuredDeviceName));
    }

    private static uint[] GetDeviceIds()
    {
        var size = GetPropertySize(SystemObject, PropertyDevices, ScopeGlobal);
        var ids = new uint[size / sizeof(uint)];
        if (ids.Length == 0)
            return ids;

        var address = new PropertyAddress(PropertyDevices, ScopeGlobal, ElementMain);
        var handle = GCHandle.Alloc(ids, GCHandleType.Pinned);
        try
        {
            return AudioObjectGetPropertyData(SystemObject, ref address, 0, IntPtr.Zero, ref size, handle.AddrOfPinnedObject()) == 0
                ? ids.Take((int)(size / sizeof(uint))).ToArray()
                : [];
        }
        finally
        {
            handle.Free();
        }
    }

    private static uint GetPropertySize(uint objectId, uint selector, uint scope)
    {
        var address = new PropertyAddress(selector, scope, ElementMain);
        return AudioObjectGetPropertyDataSize(objectId, ref address, 0, IntPtr.Zero, out var size) == 0 ? size : 0;
    }

    private static string? GetStringProperty(uint objectId, uint selector)
    {
        var address = new PropertyAddress(selector, ScopeGlobal, ElementMain);
        var size = (uint)IntPtr.Size;
        var slot = Marshal.AllocHGlobal(IntPtr.Size);
        try
        {
            if (AudioObjectGetPropertyData(objectId, ref address, 0, IntPtr.Zero, ref size, slot) != 0)
                return null;

            var cfString = Marshal.ReadIntPtr(slot);
            if (cfString == IntPtr.Zero)
                return null;

            try
            {
                var buffer = new byte[1024];
                return CFStringGetCString(cfString, buffer, buffer.Length, 0x08000100)
                    ? Encoding.UTF8.GetString(buffer, 0, Array.IndexOf(buffer, (byte)0) is var end and >= 0 ? end : buffer.Length)
                    : null;
            }
            finally
            {
                CFRelease(cfString);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(slot);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct PropertyAddress(uint Selector, uint Scope, uint Element);

    [DllImport(CoreAudio)]
    private static extern int AudioObjectGetPropertyDataSize(uint objectId, ref PropertyAddress address, uint qualifierSize, IntPtr qualifier, out uint dataSize);

    [DllImport(CoreAudio)]
    private static extern int AudioObjectGetPropertyData(uint objectId, ref PropertyAddress address, uint qualifierSize, IntPtr qualifier, ref uint dataSize, IntPtr data);

    [DllImport(CoreFoundation)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CFStringGetCString(IntPtr cfString, byte[] buffer, long bufferSize, uint encoding);

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(IntPtr cfObject);
}
