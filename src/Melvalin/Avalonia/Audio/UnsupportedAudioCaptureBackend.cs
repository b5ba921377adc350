/*
 * Capture backend for unsupported platforms: it discards event subscriptions, Start always throws
 * PlatformNotSupportedException, and Stop and Dispose do nothing.
 */
using System;

namespace Melvalin.Avalonia.Audio;

internal sealed class UnsupportedAudioCaptureBackend : IAudioCaptureBackend
{
    public event Action<byte[]>? AudioChunkAvailable
    {
        add
        {
        }

        remove
        {
        }
    }

    public void Start()
    {
        throw new PlatformNotSupportedException("Аудиозахват не поддерживается на этой ОС.");
    }

    public void Stop()
    {
    }

    public void Dispose()
    {
    }
}
