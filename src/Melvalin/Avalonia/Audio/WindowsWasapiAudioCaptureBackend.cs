/*
 * Captures Windows audio with NAudio's WASAPI classes and forwards each recorded buffer as an
 * AudioChunkAvailable event. For the SPEAKER source Start uses loopback capture of an output
 * device, and for any other source it uses regular capture of an input device. The device is found
 * from the configured id and name through WindowsAudioDeviceProvider and a shared
 * MMDeviceEnumerator. Both captures request the wave format given to the constructor. Stop tears
 * down whichever capture exists, and Dispose also releases the enumerator.
 */
using System;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Melvalin.Avalonia.Audio;

internal sealed class WindowsWasapiAudioCaptureBackend : IAudioCaptureBackend
{
    private readonly RuntimeConfiguration _config;
    private readonly AudioSourceType _source;
    private readonly WaveFormat _waveFormat;
    private WasapiCapture? _microphoneCapture;
    private WasapiLoopbackCapture? _speakerCapture;
    private readonly WindowsAudioDeviceProvider _audioDeviceProvider = new();
    private MMDeviceEnumerator? _deviceEnumerator = new();

    public WindowsWasapiAudioCaptureBackend(
        RuntimeConfiguration config,
        AudioSourceType source,
        WaveFormat waveFormat)
    {
        _config = config;
        _source = source;
        _waveFormat = waveFormat;
    }

    public event Action<byte[]>? AudioChunkAvailable;

    public void Start()
    {
        if (_source == AudioSourceType.SPEAKER)
        {
            StartSpeakerCapture();
            return;
        }

        StartMicrophoneCapture();
    }

    public void Stop()
    {
        // The handler is detached before stopping, so no chunks are raised during or after
        // teardown.
        if (_speakerCapture != null)
        {
            _speakerCapture.DataAvailable -= OnDataAvailable;
            _speakerCapture.StopRecording();
            _speakerCapture.Dispose();
            _speakerCapture = null;
        }

        if (_microphoneCapture != null)
        {
            _microphoneCapture.DataAvailable -= OnDataAvailable;
            _microphoneCapture.StopRecording();
            _microphoneCapture.Dispose();
            _microphoneCapture = null;
        }
    }

    public void Dispose()
    {
        Stop();
        _deviceEnumerator?.Dispose();
        _deviceEnumerator = null;
    }

    private void StartSpeakerCapture()
    {
        var device = FindDevice(
            AudioDeviceKind.Speaker,
            _config.SpeakerSource,
            _config.SpeakerSourceName);
        // Null means no active device matched, and the message tells an empty selection apart from
        // a configured device that is unavailable.
        if (device == null)
        {
            throw new AudioDeviceUnavailableException(
                IsDeviceSelectionEmpty(_config.SpeakerSource, _config.SpeakerSourceName)
                    ? "Не выбрано аудиоустройство для динамиков."
                    : "Настроенное аудиоустройство для динамиков недоступно.");
        }

        // Loopback capture records what the chosen output device plays.
        _speakerCapture = new WasapiLoopbackCapture(device)
        {
            WaveFormat = _waveFormat,
        };
        _speakerCapture.DataAvailable += OnDataAvailable;
        _speakerCapture.StartRecording();
        LogHelper.Log("Started capture from speaker");
    }

    private void StartMicrophoneCapture()
    {
        var device = FindDevice(
            AudioDeviceKind.Microphone,
            _config.MicrophoneSource,
            _config.MicrophoneSourceName);
        if (device == null)
        {
            throw new AudioDeviceUnavailableException(
                IsDeviceSelectionEmpty(_config.MicrophoneSource, _config.MicrophoneSourceName)
                    ? "Не выбрано аудиоустройство для микрофона."
                    : "Настроенное аудиоустройство для микрофона недоступно.");
        }

        // Regular capture records from the chosen input device.
        _microphoneCapture = new WasapiCapture(device)
        {
            WaveFormat = _waveFormat,
        };
        _microphoneCapture.DataAvailable += OnDataAvailable;
        _microphoneCapture.StartRecording();
        LogHelper.Log("Started capture from microphone");
    }

    private MMDevice? FindDevice(
        AudioDeviceKind kind,
        string? selectedDevice,
        string? selectedDeviceName)
    {
        // Both the id and the name are passed, and the provider decides how to match them against
        // active devices.
        return _audioDeviceProvider.FindActiveDevice(
            _deviceEnumerator!,
            kind,
            selectedDevice,
            selectedDeviceName);
    }

    private static bool IsDeviceSelectionEmpty(string? selectedDevice, string? selectedDeviceName)
    {
        // A selection counts as empty only when both the id and the name are null or whitespace;
        // either one set counts as a selection.
        return string.IsNullOrWhiteSpace(selectedDevice) && string.IsNullOrWhiteSpace(selectedDeviceName);
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // e.Buffer can be longer than BytesRecorded, so only the recorded bytes are copied into a
        // fresh array that subscribers may keep.
        var buffer = new byte[e.BytesRecorded];
        Buffer.BlockCopy(e.Buffer, 0, buffer, 0, e.BytesRecorded);
        AudioChunkAvailable?.Invoke(buffer);
    }
}
