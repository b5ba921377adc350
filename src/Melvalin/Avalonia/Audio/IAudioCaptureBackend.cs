namespace Melvalin.Avalonia.Audio;

/// <summary>
/// One platform's capture of a single source, raising 16 kHz 16-bit mono PCM chunks.
/// </summary>
internal interface IAudioCaptureBackend : IDisposable
{
    event Action<byte[]>? AudioChunkAvailable;

    void Start();

    void Stop();
}
