/*
 * Lists active audio devices of a kind and checks a configured device, given by id and name,
 * against them.
 */
using System.Collections.Generic;
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services
{
    interface IAudioDeviceProvider
    {
        IReadOnlyList<AudioDeviceOption> GetActiveDevices(AudioDeviceKind kind);

        string ResolveActiveDeviceId(AudioDeviceKind kind, string configuredDeviceId, string configuredDeviceName);

        bool IsActiveDeviceAvailable(AudioDeviceKind kind, string configuredDeviceId, string configuredDeviceName);
    }
}
