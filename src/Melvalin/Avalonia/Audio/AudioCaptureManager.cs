/*
 * Picks a platform-specific capture backend and relays its 16 kHz 16-bit mono PCM chunks to
 * subscribers, along with a normalized level for each chunk. On Start, AudioCaptureManager rereads
 * the source and device selections from the runtime configuration and can open a session WAV file.
 * It then resolves one source to capture and subscribes to the backend's chunk event. In
 * interviewer mode, a chunk whose peak is too low is replaced with silence; otherwise chunks are
 * buffered and written to the WAV file in one-minute batches. Stop releases the backend before
 * flushing and closing the writer, and ReloadAudioSourceFromConfig restarts capture only when the
 * configured selection differs.
 */
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using NAudio.Wave;

namespace Melvalin.Avalonia.Audio;

internal static class AudioCaptureBackendFactory
{
    /// <summary>
    /// True on Windows, Linux and macOS 13 or later; ResolveCaptureSource uses it to decide whether
    /// the combined speaker-and-microphone setting falls back to the microphone.
    /// </summary>
    public static bool SupportsSpeakerCapture =>
        OperatingSystem.IsWindows() || OperatingSystem.IsLinux() || OperatingSystem.IsMacOSVersionAtLeast(13);

    public static IAudioCaptureBackend Create(
        RuntimeConfiguration config,
        AudioSourceType source,
        WaveFormat waveFormat)
    {
        // Windows and Linux share one backend type, which receives the config, source and format
        // unchanged.
        if (OperatingSystem.IsWindows() || OperatingSystem.IsLinux())
        {
            return new WindowsWasapiAudioCaptureBackend(config, source, waveFormat);
        }

        if (OperatingSystem.IsMacOS())
        {
            // On macOS, speaker capture uses a backend that is given only the source, not the
            // config or wave format; every other source uses the audio queue backend.
            return source == AudioSourceType.SPEAKER
                ? new MacSystemAudioCaptureBackend(source)
                : new MacAudioQueueCaptureBackend(config, source, waveFormat);
        }

        // Any other platform gets an unsupported backend instead of an exception.
        return new UnsupportedAudioCaptureBackend();
    }
}

internal sealed class AudioCaptureManager : IDisposable
{
    /// <summary>
    /// When set, fixes the source for the manager's lifetime: Start ignores the configured source
    /// and ReloadAudioSourceFromConfig returns at once.
    /// </summary>
    private readonly AudioSourceType? _overrideAudioSource;
    private readonly WaveFormat _waveFormat;
    /// <summary>
    /// Byte count of one minute of audio in the fixed format: 16000 × 1 × 16 / 8 × 60 = 1,920,000
    /// bytes.
    /// </summary>
    private readonly int _flushBytesThreshold;

    private IAudioCaptureBackend? _captureBackend;
    private WaveFileWriter? _waveWriter;

    private AudioSourceType _audioSource;
    private string? _selectedMicrophone;
    private string? _selectedMicrophoneName;
    private string? _selectedSpeaker;
    private string? _selectedSpeakerName;

    /// <summary>
    /// Chunks not yet written to the WAV file; _bytesSinceLastFlush is their total length, and
    /// FlushBuffer resets both together.
    /// </summary>
    private readonly List<byte[]> _bufferedChunks = new();
    private int _bytesSinceLastFlush;

    public event Action<byte[]>? AudioChunkAvailable;

    public event Action<double>? AudioLevelAvailable;

    public AudioSourceType CurrentSource => _audioSource;

    public AudioCaptureManager(RuntimeConfiguration config, AudioSourceType? overrideAudioSource = null)
    {
        _overrideAudioSource = overrideAudioSource;
        _audioSource = overrideAudioSource ?? config.AudioSourceType;
        _selectedMicrophone = config.MicrophoneSource;
        _selectedMicrophoneName = config.MicrophoneSourceName;
        _selectedSpeaker = config.SpeakerSource;
        _selectedSpeakerName = config.SpeakerSourceName;
        // Fixed capture format of 16 kHz, 16-bit, mono, shared by the backend factory and the WAV
        // writer.
        _waveFormat = new WaveFormat(16000, 16, 1);
        _flushBytesThreshold = _waveFormat.SampleRate * _waveFormat.Channels * _waveFormat.BitsPerSample / 8 * 60;
    }

    public void Start()
    {
        var config = AppState.RuntimeConfig;
        // Start reads AppState's configuration, not the one passed to the constructor, so
        // constructor values only matter until the first Start.
        _audioSource = _overrideAudioSource ?? config.AudioSourceType;
        _selectedSpeaker = config.SpeakerSource;
        _selectedSpeakerName = config.SpeakerSourceName;
        _selectedMicrophone = config.MicrophoneSource;
        _selectedMicrophoneName = config.MicrophoneSourceName;

        if (config.LogSessionToWav)
        {
            var directory = AudioDirectory;
            UserDataPaths.CreateDirectory(directory);
            // Only a speaker or microphone source gets a suffix; the combined setting gets none.
            var sourceSuffix = (_overrideAudioSource ?? _audioSource) switch
            {
                AudioSourceType.SPEAKER => "_speaker",
                AudioSourceType.MICROPHONE => "_mic",
                _ => string.Empty,
            };
            // For example, a microphone capture started at 14:05:09 is written to
            // "<SessionId>_mic_140509.wav" in the audio directory.
            _waveWriter = new WaveFileWriter(
                Path.Combine(directory, $"{AppState.SessionId}{sourceSuffix}_{DateTime.Now:HHmmss}.wav"),
                _waveFormat);
        }

        var captureSource = ResolveCaptureSource();
        // With no source to capture, the stopwatch still starts, so session timing runs even
        // though no chunks will arrive.
        if (captureSource is null)
        {
            AppState.Stopwatch.Start();
            return;
        }

        // The handler is attached before the backend starts, so any chunk raised once capture
        // begins reaches it.
        _captureBackend = AudioCaptureBackendFactory.Create(config, captureSource.Value, _waveFormat);
        _captureBackend.AudioChunkAvailable += OnAudioChunkAvailable;
        _captureBackend.Start();
        AppState.Stopwatch.Start();
    }

    public void Stop()
    {
        // Unsubscribing first keeps chunks raised during the backend's shutdown out of the handler
        // and the buffer.
        if (_captureBackend is not null)
        {
            _captureBackend.AudioChunkAvailable -= OnAudioChunkAvailable;
            _captureBackend.Stop();
            _captureBackend.Dispose();
            _captureBackend = null;
        }

        if (_waveWriter is not null)
        {
            // Remaining buffered audio, up to a minute, is written before the writer is disposed;
            // no new chunks can arrive, because the backend is already detached.
            FlushBuffer();
            _waveWriter.Dispose();
            _waveWriter = null;
        }
    }

    public void ReloadAudioSourceFromConfig()
    {
        // An override ignores configuration changes entirely, including device changes.
        if (_overrideAudioSource is not null)
        {
            return;
        }

        var config = AppState.RuntimeConfig;
        // A combined configured source counts as no change of source, so only device changes can
        // trigger a restart in that case; Start then reassigns _audioSource from the configuration
        // itself.
        var newAudioSource = config.AudioSourceType == AudioSourceType.SPEAKER_AND_MICROPHONE
            ? _audioSource
            : config.AudioSourceType;
        // Device ids and names are compared ordinally, so a change in letter case alone forces a
        // restart.
        var sourceChanged = newAudioSource != _audioSource
            || !string.Equals(config.SpeakerSource, _selectedSpeaker, StringComparison.Ordinal)
            || !string.Equals(config.SpeakerSourceName, _selectedSpeakerName, StringComparison.Ordinal)
            || !string.Equals(config.MicrophoneSource, _selectedMicrophone, StringComparison.Ordinal)
            || !string.Equals(config.MicrophoneSourceName, _selectedMicrophoneName, StringComparison.Ordinal);
        if (!sourceChanged)
        {
            return;
        }

        // The old backend and WAV file are released before Start creates new ones, so a restart
        // with logging on begins a new WAV file.
        Stop();
        _audioSource = newAudioSource;
        _selectedSpeaker = config.SpeakerSource;
        _selectedSpeakerName = config.SpeakerSourceName;
        _selectedMicrophone = config.MicrophoneSource;
        _selectedMicrophoneName = config.MicrophoneSourceName;
        Start();
    }

    public void Dispose()
    {
        Stop();
    }

    private AudioSourceType? ResolveCaptureSource()
    {
        // Interviewer mode captures the microphone whatever source is configured.
        if (AppState.ApplicationMode == ApplicationMode.INTERVIEWER)
        {
            return AudioSourceType.MICROPHONE;
        }

        // The combined source becomes speaker where speaker capture is supported and microphone
        // otherwise; an unknown value gives null, and Start then runs without a backend.
        return _audioSource switch
        {
            AudioSourceType.SPEAKER => AudioSourceType.SPEAKER,
            AudioSourceType.MICROPHONE => AudioSourceType.MICROPHONE,
            AudioSourceType.SPEAKER_AND_MICROPHONE when AudioCaptureBackendFactory.SupportsSpeakerCapture =>
                AudioSourceType.SPEAKER,
            AudioSourceType.SPEAKER_AND_MICROPHONE when !AudioCaptureBackendFactory.SupportsSpeakerCapture =>
                AudioSourceType.MICROPHONE,
            _ => null,
        };
    }

    /// <summary>
    /// Interviewer chunks are gated and never written to the WAV file; other chunks pass unchanged
    /// and are buffered. Both events see the processed data, so a silenced chunk reports the level
    /// of all-zero samples.
    /// </summary>
    private void OnAudioChunkAvailable(byte[] data)
    {
        byte[] processedData;
        if (AppState.ApplicationMode == ApplicationMode.INTERVIEWER)
        {
            processedData = GetMicrophoneChunkForInterview(data);
        }
        else
        {
            processedData = data;
            BufferChunk(processedData);
        }

        AudioLevelAvailable?.Invoke(PcmAudioLevelCalculator.CalculateNormalizedLevel(processedData));
        AudioChunkAvailable?.Invoke(processedData);
    }

    /// <summary>
    /// Passes a chunk through only if its peak absolute 16-bit sample exceeds the configured
    /// threshold; otherwise returns zeros of the same length, which keeps the stream's timing.
    /// Example: with a threshold of 500 and a peak of 300, the result is all zeros. A trailing odd
    /// byte is not scanned but is copied.
    /// </summary>
    private static byte[] GetMicrophoneChunkForInterview(byte[] data)
    {
        var maxAbs = 0;
        for (var i = 0; i + 1 < data.Length; i += 2)
        {
            // Widening to int before Math.Abs turns -32768 into 32768 instead of overflowing.
            var value = Math.Abs((int)BitConverter.ToInt16(data, i));
            if (value > maxAbs)
            {
                maxAbs = value;
            }
        }

        // Always a new array, so in this mode the backend's buffer is never handed on.
        var result = new byte[data.Length];
        if (maxAbs > AppState.RuntimeConfig.InterviewMicrophoneThreshold)
        {
            Buffer.BlockCopy(data, 0, result, 0, data.Length);
        }

        return result;
    }

    private void BufferChunk(byte[] data)
    {
        // When logging is off or no writer is open, chunks are dropped, not held, so nothing
        // accumulates.
        if (!AppState.RuntimeConfig.LogSessionToWav || _waveWriter is null || data.Length == 0)
        {
            return;
        }

        _bufferedChunks.Add(data);
        _bytesSinceLastFlush += data.Length;
        // For example, after enough chunks to total 1,920,000 bytes, the whole batch is written
        // out at once.
        if (_bytesSinceLastFlush >= _flushBytesThreshold)
        {
            FlushBuffer();
        }
    }

    private void FlushBuffer()
    {
        // Rechecks the live configuration flag, so if logging was switched off in the meantime,
        // nothing is written and the list is kept.
        if (!AppState.RuntimeConfig.LogSessionToWav || _waveWriter is null || _bufferedChunks.Count == 0)
        {
            return;
        }

        foreach (var chunk in _bufferedChunks)
        {
            _waveWriter.Write(chunk, 0, chunk.Length);
        }

        // Flushing after each batch gets the data into the file before Stop disposes the writer.
        _waveWriter.Flush();
        _bufferedChunks.Clear();
        _bytesSinceLastFlush = 0;
    }

    /// <summary>
    /// Shared with the path provider; Start creates this directory if needed before opening the
    /// writer.
    /// </summary>
    internal static string AudioDirectory => AudioSessionFilePathProvider.AudioDirectory;
}
