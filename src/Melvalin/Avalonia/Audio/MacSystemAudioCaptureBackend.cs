/*
 * Captures macOS system audio in-process through a native dynamic library that sits in the app's
 * plugins folder, and raises its PCM bytes as AudioChunkAvailable events. Start loads the library
 * once and resolves its start and stop exports. It then hands the library two managed callbacks,
 * and the native side pushes audio and log messages through them. Incoming audio is copied into
 * managed arrays and emitted in even-length chunks, with a leftover odd byte carried into the next
 * callback. Dispose stops capture before it frees the library handle.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Audio;

internal sealed class MacSystemAudioCaptureBackend : IAudioCaptureBackend, IDisposable
{
    private const string NativeLibraryRelativePath =
        "plugins/macos/system-audio-capture/libMelvalinMacSystemAudioCapture.dylib";

    private readonly AudioSourceType _source;
    /// <summary>
    /// The delegates passed to native code are kept in fields so they stay reachable for the
    /// object's lifetime; a delegate collected while native code still holds its function pointer
    /// would fail on the next callback.
    /// </summary>
    private readonly NativeAudioCallback _audioCallback;
    private readonly NativeLogCallback _logCallback;
    private IntPtr _nativeLibrary;
    private StartCaptureDelegate? _startCapture;
    private StopCaptureDelegate? _stopCapture;
    /// <summary>
    /// Holds the odd trailing byte from the previous audio callback, and is valid only while
    /// _hasPendingByte is true.
    /// </summary>
    private byte _pendingByte;
    private bool _hasPendingByte;
    private bool _started;
    private long _pcmBytesRead;
    private DateTime _lastPcmStatsAt = DateTime.UtcNow;

    public MacSystemAudioCaptureBackend(AudioSourceType source)
    {
        _source = source;
        _audioCallback = OnNativeAudio;
        _logCallback = OnNativeLog;
    }

    public event Action<byte[]>? AudioChunkAvailable;

    public void Start()
    {
        // Only the SPEAKER source is accepted; any other source throws before the library is
        // touched.
        if (_source != AudioSourceType.SPEAKER)
        {
            throw new InvalidOperationException("macOS system audio backend captures system audio only.");
        }

        EnsureNativeLibraryLoaded();
        // Counters and the carried byte are reset before the native start, because callbacks can
        // begin as soon as capture runs.
        _pcmBytesRead = 0;
        _lastPcmStatsAt = DateTime.UtcNow;
        _hasPendingByte = false;

        // A nonzero return is a failure code that becomes the exception message; _started stays
        // false, so Stop won't call native stop.
        var result = _startCapture!(_audioCallback, _logCallback);
        if (result != 0)
        {
            throw new InvalidOperationException(BuildStartFailureMessage(result));
        }

        _started = true;
        LogHelper.Log("Started in-process macOS system audio capture");
    }

    public void Stop()
    {
        // Native stop is called only after a successful start, and its exceptions are logged, not
        // rethrown, so Stop and Dispose still complete.
        if (_started)
        {
            try
            {
                _stopCapture?.Invoke();
            }
            catch (Exception ex)
            {
                LogHelper.Log("Failed to stop in-process macOS system audio capture.", ex);
            }
        }

        _started = false;
        // Clearing the carried byte keeps a leftover from this session from being prepended to the
        // next one.
        _hasPendingByte = false;
    }

    public void Dispose()
    {
        Stop();
        if (_nativeLibrary != IntPtr.Zero)
        {
            NativeLibrary.Free(_nativeLibrary);
            // Zeroing the handle makes a later Start load the library again and resolve fresh
            // exports.
            _nativeLibrary = IntPtr.Zero;
        }
    }

    private void EnsureNativeLibraryLoaded()
    {
        if (_nativeLibrary != IntPtr.Zero)
        {
            return;
        }

        var nativeLibraryPath = Path.Combine(AppContext.BaseDirectory, NativeLibraryRelativePath);
        if (!File.Exists(nativeLibraryPath))
        {
            throw new FileNotFoundException(
                "macOS system audio capture native library was not found.",
                nativeLibraryPath);
        }

        _nativeLibrary = NativeLibrary.Load(nativeLibraryPath);
        // GetExport throws when a symbol is missing, so once this returns both delegates are set,
        // which Start relies on.
        _startCapture = Marshal.GetDelegateForFunctionPointer<StartCaptureDelegate>(
            NativeLibrary.GetExport(_nativeLibrary, "MelvalinMacSystemAudioCaptureStart"));
        _stopCapture = Marshal.GetDelegateForFunctionPointer<StopCaptureDelegate>(
            NativeLibrary.GetExport(_nativeLibrary, "MelvalinMacSystemAudioCaptureStop"));
    }

    private static string BuildStartFailureMessage(int result)
    {
        // Known native start codes get their own messages, and the permission case points the user
        // to the system privacy setting for screen and system audio recording; any other code is
        // reported with its number.
        return result switch
        {
            MacSystemAudioCaptureStartResult.PermissionDenied =>
                "macOS не дала процессу VelbeDex доступ к записи экрана и системного аудио. " +
                "Проверь Системные настройки > Конфиденциальность и безопасность > Запись экрана и системного звука: " +
                "должен быть включен VelbeDex. После изменения полностью перезапусти приложение.",
            MacSystemAudioCaptureStartResult.OperatingSystemUnsupported =>
                "macOS system audio capture requires macOS 13.0 or newer.",
            MacSystemAudioCaptureStartResult.AlreadyRunning =>
                "macOS system audio capture is already running.",
            MacSystemAudioCaptureStartResult.FailedToStart =>
                "macOS system audio capture did not become ready.",
            _ => "macOS system audio capture failed to start. code=" + result,
        };
    }

    private void OnNativeAudio(IntPtr data, int length)
    {
        if (data == IntPtr.Zero || length <= 0)
        {
            return;
        }

        // Native memory is copied into a managed array first, so the emitted chunks own their
        // bytes.
        var buffer = new byte[length];
        Marshal.Copy(data, buffer, 0, length);
        LogPcmRead(length);
        EmitEvenPcmChunk(buffer, length);
    }

    private void OnNativeLog(IntPtr messagePointer)
    {
        if (messagePointer == IntPtr.Zero)
        {
            return;
        }

        // The message arrives as a null-terminated UTF-8 string, and blank messages are dropped.
        var message = Marshal.PtrToStringUTF8(messagePointer);
        if (!string.IsNullOrWhiteSpace(message))
        {
            LogHelper.Log("[macOS system audio capture] " + message);
        }
    }

    /// <summary>
    /// Emits only even-length chunks so two-byte units never straddle events. With a byte pending
    /// and read=4, the first chunk is the pending byte plus 3 bytes, and the last byte becomes the
    /// new pending byte. With read=5, one 6-byte chunk uses everything. Without a pending byte,
    /// read=7 emits 6 bytes and keeps buffer[6].
    /// </summary>
    private void EmitEvenPcmChunk(byte[] buffer, int read)
    {
        var offset = 0;
        var available = read;
        if (_hasPendingByte)
        {
            var pendingChunkLength = read + 1;
            if (pendingChunkLength == 1)
            {
                return;
            }

            var pendingChunk = new byte[pendingChunkLength % 2 == 0 ? pendingChunkLength : pendingChunkLength - 1];
            pendingChunk[0] = _pendingByte;
            Buffer.BlockCopy(buffer, 0, pendingChunk, 1, pendingChunk.Length - 1);
            AudioChunkAvailable?.Invoke(pendingChunk);
            // offset counts the buffer bytes used by the pending chunk, which is one fewer than
            // that chunk's length.
            offset = pendingChunk.Length - 1;
            available -= offset;
            _hasPendingByte = false;
        }

        if (available <= 0)
        {
            return;
        }

        var outputLength = available % 2 == 0 ? available : available - 1;
        if (outputLength > 0)
        {
            var output = new byte[outputLength];
            Buffer.BlockCopy(buffer, offset, output, 0, outputLength);
            AudioChunkAvailable?.Invoke(output);
        }

        if (outputLength != available)
        {
            _pendingByte = buffer[offset + available - 1];
            _hasPendingByte = true;
        }
    }

    private void LogPcmRead(int read)
    {
        _pcmBytesRead += read;
        // The total equals this read only for the first chunk after Start resets the counter.
        if (_pcmBytesRead == read)
        {
            LogHelper.Log($"macOS system audio capture first PCM chunk. bytes={read}");
            return;
        }

        var now = DateTime.UtcNow;
        // Stats are logged at most once every two seconds, timed from Start or from the previous
        // stats line.
        if ((now - _lastPcmStatsAt).TotalSeconds >= 2)
        {
            LogHelper.Log($"macOS system audio capture PCM stats. totalBytes={_pcmBytesRead}");
            _lastPcmStatsAt = now;
        }
    }

    private static class MacSystemAudioCaptureStartResult
    {
        public const int PermissionDenied = -3801;
        public const int OperatingSystemUnsupported = -2;
        public const int AlreadyRunning = -3;
        public const int FailedToStart = -4;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NativeAudioCallback(IntPtr data, int length);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NativeLogCallback(IntPtr message);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int StartCaptureDelegate(NativeAudioCallback audioCallback, NativeLogCallback logCallback);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void StopCaptureDelegate();
}
