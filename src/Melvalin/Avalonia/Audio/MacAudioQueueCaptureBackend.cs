/*
 * Captures microphone PCM on macOS through the AudioToolbox audio queue API via P/Invoke and
 * raises each filled buffer as a managed byte array. Start creates an input queue in the
 * WaveFormat's layout, optionally points it at the configured device, then allocates and enqueues
 * three buffers and starts the queue. The native callback copies each filled buffer, raises
 * AudioChunkAvailable and hands the buffer back to the queue. Stop sets the stopping flag first so
 * the callback stops re-enqueueing, then stops and disposes the queue and frees the instance
 * handle.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using NAudio.Wave;

namespace Melvalin.Avalonia.Audio;

internal sealed class MacAudioQueueCaptureBackend : IAudioCaptureBackend
{
    private const uint AudioQueuePropertyCurrentDevice = 1634820964; // 'aqcd'
    private const uint AudioQueueNoFlags = 0;
    private const uint AudioFormatLinearPcm = 1819304813; // 'lpcm'
    /// <summary>
    /// Flag bits that CreateStreamDescription combines to describe packed signed-integer samples.
    /// </summary>
    private const uint AudioFormatFlagIsSignedInteger = 4;
    private const uint AudioFormatFlagIsPacked = 8;
    private const uint StringEncodingUtf8 = 0x08000100;
    /// <summary>
    /// Three buffers rotate: the queue fills the enqueued ones while the callback copies out a full
    /// one and re-enqueues it.
    /// </summary>
    private const int BufferCount = 3;

    private readonly RuntimeConfiguration _config;
    private readonly AudioSourceType _source;
    private readonly WaveFormat _waveFormat;
    /// <summary>
    /// Kept in a field so the delegate handed to native code stays reachable; a delegate referenced
    /// only from native code can be garbage-collected.
    /// </summary>
    private readonly AudioQueueInputCallback _callback;
    private readonly IntPtr[] _buffers = new IntPtr[BufferCount];
    /// <summary>
    /// Handle to this instance, passed to the queue as user data; it is allocated in Start and
    /// freed in Stop.
    /// </summary>
    private GCHandle _selfHandle;
    private IntPtr _queue;
    private bool _started;
    /// <summary>
    /// Set by Stop before the queue is torn down; the callback checks it to skip delivering and
    /// re-enqueueing buffers.
    /// </summary>
    private bool _stopping;

    public event Action<byte[]> AudioChunkAvailable;

    public MacAudioQueueCaptureBackend(
        RuntimeConfiguration config,
        AudioSourceType source,
        WaveFormat waveFormat)
    {
        _config = config;
        _source = source;
        _waveFormat = waveFormat;
        _callback = OnAudioQueueInput;
    }

    public void Start()
    {
        // Only microphone capture is supported; any other source throws before a native resource
        // is created.
        if (_source != AudioSourceType.MICROPHONE)
        {
            throw new PlatformNotSupportedException("macOS microphone backend captures microphone audio only.");
        }

        // Cleared so that a restart after Stop delivers audio again.
        _stopping = false;

        var format = CreateStreamDescription(_waveFormat);

        _selfHandle = GCHandle.Alloc(this);

        ThrowIfError(AudioQueueNewInput(
            ref format,
            _callback,
            GCHandle.ToIntPtr(_selfHandle),
            IntPtr.Zero,
            IntPtr.Zero,
            0,
            out _queue), "AudioQueueNewInput");

        // A device that cannot be selected is only logged, and the queue keeps its default device.
        TrySetCurrentDevice(_config.MicrophoneSource);

        // Each buffer holds at least 100 ms of audio and at least 512 frames: at 16 kHz mono
        // 16-bit, 32000/10 = 3200 bytes beats 2*512 = 1024, so each buffer is 3200 bytes.
        var bufferSize = Math.Max(_waveFormat.AverageBytesPerSecond / 10, _waveFormat.BlockAlign * 512);

        for (var i = 0; i < _buffers.Length; i++)
        {
            ThrowIfError(AudioQueueAllocateBuffer(_queue, (uint)bufferSize, out _buffers[i]), "AudioQueueAllocateBuffer");
            ThrowIfError(AudioQueueEnqueueBuffer(_queue, _buffers[i], 0, IntPtr.Zero), "AudioQueueEnqueueBuffer");
        }

        ThrowIfError(AudioQueueStart(_queue, IntPtr.Zero), "AudioQueueStart");
        _started = true;

        LogHelper.Log("Started macOS capture from microphone");
    }

    public void Stop()
    {
        // Set first so that callbacks still arriving during teardown neither raise events nor hand
        // buffers back.
        _stopping = true;

        if (_queue != IntPtr.Zero)
        {
            if (_started)
            {
                // The queue is stopped immediately only if it was started, but it is disposed
                // whenever one exists.
                AudioQueueStop(_queue, true);
            }

            AudioQueueDispose(_queue, true);
            _queue = IntPtr.Zero;
        }

        _started = false;
        // The buffers belong to the queue and go with it; only the stale pointers are cleared
        // here.
        Array.Clear(_buffers, 0, _buffers.Length);

        // This check lets Stop run more than once, as happens when Dispose calls it again.
        if (_selfHandle.IsAllocated)
        {
            _selfHandle.Free();
        }
    }

    public void Dispose()
    {
        Stop();
    }

    /// <summary>
    /// A blank setting keeps the default device. The configured value is resolved to an active
    /// device ID, and IDs with the coreaudio: prefix are not applied. Any other ID is wrapped in a
    /// CFString and set as the queue's current device.
    /// </summary>
    private void TrySetCurrentDevice(string configuredDevice)
    {
        if (string.IsNullOrWhiteSpace(configuredDevice))
        {
            return;
        }

        var resolvedDevice = AudioDeviceService.ResolveActiveDeviceId(
            AudioDeviceKind.Microphone,
            configuredDevice,
            _config.MicrophoneSourceName);

        if (string.IsNullOrWhiteSpace(resolvedDevice)
            || resolvedDevice.StartsWith("coreaudio:", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var deviceUid = CFStringCreateWithCString(IntPtr.Zero, resolvedDevice, StringEncodingUtf8);
        if (deviceUid == IntPtr.Zero)
        {
            return;
        }

        // The property value is a pointer to the CFString reference, so the reference is written
        // into a pointer-sized unmanaged block. The block and the CFString are both released in
        // finally, whether or not setting the property succeeded.
        var valuePtr = Marshal.AllocHGlobal(IntPtr.Size);
        try
        {
            Marshal.WriteIntPtr(valuePtr, deviceUid);
            var status = AudioQueueSetProperty(_queue, AudioQueuePropertyCurrentDevice, valuePtr, (uint)IntPtr.Size);

            if (status != 0)
            {
                LogHelper.Log($"macOS audio capture: failed to select device '{resolvedDevice}', status={FormatStatus(status)}");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(valuePtr);
            CFRelease(deviceUid);
        }
    }

    /// <summary>
    /// Copies the buffer's valid bytes into a new array before raising the event, so the native
    /// memory can be refilled right after.
    /// </summary>
    private void OnAudioQueueInput(
        IntPtr userData,
        IntPtr audioQueue,
        IntPtr audioQueueBuffer,
        IntPtr startTime,
        uint numberPacketDescriptions,
        IntPtr packetDescriptions)
    {
        if (_stopping || audioQueueBuffer == IntPtr.Zero)
        {
            return;
        }

        try
        {
            var buffer = Marshal.PtrToStructure<AudioQueueBuffer>(audioQueueBuffer);
            if (buffer.AudioData != IntPtr.Zero && buffer.AudioDataByteSize > 0)
            {
                var data = new byte[buffer.AudioDataByteSize];
                Marshal.Copy(buffer.AudioData, data, 0, data.Length);
                AudioChunkAvailable?.Invoke(data);
            }
        }
        finally
        {
            // Re-enqueued in finally so the buffer returns to the queue even if an event handler
            // throws; skipped while stopping.
            if (!_stopping && audioQueue != IntPtr.Zero)
            {
                AudioQueueEnqueueBuffer(audioQueue, audioQueueBuffer, 0, IntPtr.Zero);
            }
        }
    }

    /// <summary>
    /// Interleaved integer PCM with one frame per packet, so bytes per packet and bytes per frame
    /// both equal BlockAlign.
    /// </summary>
    private static AudioStreamBasicDescription CreateStreamDescription(WaveFormat waveFormat)
    {
        return new AudioStreamBasicDescription
        {
            SampleRate = waveFormat.SampleRate,
            FormatId = AudioFormatLinearPcm,
            FormatFlags = AudioFormatFlagIsSignedInteger | AudioFormatFlagIsPacked,
            BytesPerPacket = (uint)waveFormat.BlockAlign,
            FramesPerPacket = 1,
            BytesPerFrame = (uint)waveFormat.BlockAlign,
            ChannelsPerFrame = (uint)waveFormat.Channels,
            BitsPerChannel = (uint)waveFormat.BitsPerSample
        };
    }

    private static void ThrowIfError(int status, string operation)
    {
        if (status == 0)
        {
            return;
        }

        throw new InvalidOperationException($"{operation} failed with status {FormatStatus(status)}.");
    }

    /// <summary>
    /// Reads the status as four bytes, high byte first. If all four are printable, it appends them
    /// in quotes after the number, so four letters show as the number followed by those letters;
    /// otherwise only the number is returned.
    /// </summary>
    private static string FormatStatus(int status)
    {
        var unsigned = unchecked((uint)status);
        var chars = new[]
        {
            (char)((unsigned >> 24) & 0xff),
            (char)((unsigned >> 16) & 0xff),
            (char)((unsigned >> 8) & 0xff),
            (char)(unsigned & 0xff)
        };

        if (!chars.All(c => !char.IsControl(c)))
        {
            return status.ToString();
        }

        return $"{status} ('{new string(chars)}')";
    }

    /// <summary>
    /// Fields are laid out one after another in the order of the native stream description;
    /// Reserved is padding and stays zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AudioStreamBasicDescription
    {
        public double SampleRate;
        public uint FormatId;
        public uint FormatFlags;
        public uint BytesPerPacket;
        public uint FramesPerPacket;
        public uint BytesPerFrame;
        public uint ChannelsPerFrame;
        public uint BitsPerChannel;
        public uint Reserved;
    }

    /// <summary>
    /// Only the leading fields of the native buffer struct are declared, which is enough to read
    /// the data pointer and the valid byte count.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AudioQueueBuffer
    {
        public uint AudioDataBytesCapacity;
        public IntPtr AudioData;
        public uint AudioDataByteSize;
        public IntPtr UserData;
    }

    /// <summary>
    /// Signature of the native input callback, matched by OnAudioQueueInput.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void AudioQueueInputCallback(
        IntPtr userData,
        IntPtr audioQueue,
        IntPtr audioQueueBuffer,
        IntPtr startTime,
        uint numberPacketDescriptions,
        IntPtr packetDescriptions);

    [DllImport("/System/Library/Frameworks/AudioToolbox.framework/AudioToolbox")]
    private static extern int AudioQueueNewInput(
        ref AudioStreamBasicDescription format,
        AudioQueueInputCallback callback,
        IntPtr userData,
        IntPtr callbackRunLoop,
        IntPtr callbackRunLoopMode,
        uint flags,
        out IntPtr audioQueue);

    [DllImport("/System/Library/Frameworks/AudioToolbox.framework/AudioToolbox")]
    private static extern int AudioQueueSetProperty(IntPtr audioQueue, uint propertyId, IntPtr propertyData, uint propertyDataSize);

    [DllImport("/System/Library/Frameworks/AudioToolbox.framework/AudioToolbox")]
    private static extern int AudioQueueAllocateBuffer(IntPtr audioQueue, uint bufferByteSize, out IntPtr audioQueueBuffer);

    [DllImport("/System/Library/Frameworks/AudioToolbox.framework/AudioToolbox")]
    private static extern int AudioQueueEnqueueBuffer(IntPtr audioQueue, IntPtr audioQueueBuffer, uint packetDescriptionCount, IntPtr packetDescriptions);

    [DllImport("/System/Library/Frameworks/AudioToolbox.framework/AudioToolbox")]
    private static extern int AudioQueueStart(IntPtr audioQueue, IntPtr startTime);

    /// <summary>
    /// Native Boolean arguments are single bytes, hence the I1 marshalling.
    /// </summary>
    [DllImport("/System/Library/Frameworks/AudioToolbox.framework/AudioToolbox")]
    private static extern int AudioQueueStop(IntPtr audioQueue, [MarshalAs(UnmanagedType.I1)] bool immediate);

    [DllImport("/System/Library/Frameworks/AudioToolbox.framework/AudioToolbox")]
    private static extern int AudioQueueDispose(IntPtr audioQueue, [MarshalAs(UnmanagedType.I1)] bool immediate);

    /// <summary>
    /// The string is marshalled as UTF-8 to match the UTF-8 encoding constant passed with it.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    private static extern IntPtr CFStringCreateWithCString(IntPtr allocator, [MarshalAs(UnmanagedType.LPUTF8Str)] string value, uint encoding);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
    private static extern void CFRelease(IntPtr value);
}
