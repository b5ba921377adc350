/*
 * Captures audio either from a playback device's loopback or from an input device, chosen once
 * from configuration at construction, and republishes each recorded buffer as a new byte array
 * through AudioChunkAvailable. Start builds the one WASAPI capture that matches the configured
 * source. It looks the device up by friendly name among active endpoints and falls back to the
 * default device when no name is set or nothing matches. Stop stops and disposes only that same
 * kind of capture, and Dispose calls Stop before releasing the device enumerator. With any other
 * source value, Start and Stop do nothing.
 */
using NAudio.Wave;
using NAudio.CoreAudioApi;
using System;
using System.Linq;
using CyroBex.Models;

namespace CyroBex.Services;

public class AudioCaptureManager : IDisposable
{
    private WasapiCapture? _microphoneCapture;
    private WasapiLoopbackCapture? _speakerCapture;
    private WaveFormat _waveFormat;
    private readonly MMDeviceEnumerator _deviceEnumerator;
    private readonly AudioSourceType _audioSource;
    private readonly string _selectedMicrophone;
    private readonly string _selectedSpeaker;
    
    public event Action<byte[]>? AudioChunkAvailable;
    
    public AudioCaptureManager(AppConfiguration config)
    {
        // The same format object is assigned to whichever capture Start creates, so every chunk a
        // subscriber receives is described by this format, whatever the device.
        _waveFormat = new WaveFormat(AudioConst.SampleRate, AudioConst.BitsPerSample, AudioConst.Channels); // 16kHz, 1 channel, 16-bit PCM
        _deviceEnumerator = new MMDeviceEnumerator();
        
        // Source and device names are read only here, so later changes to the configuration do not
        // affect this instance.
        _audioSource = config.AudioSourceType;
        _selectedSpeaker = config.SpeakerSource;
        _selectedMicrophone = config.MicrophoneSource;
    }
    
    public void Start()
    {
        if (_audioSource == AudioSourceType.SPEAKER)
        {
            MMDevice? selectedDevice = null;
            
            if (!string.IsNullOrEmpty(_selectedSpeaker))
            {
                // The match is exact, case-sensitive equality on FriendlyName among active render
                // endpoints, and the first match wins when names repeat.
                selectedDevice = _deviceEnumerator
                    .EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                    .FirstOrDefault(d => d.FriendlyName == _selectedSpeaker);
            }
            
            if (selectedDevice != null)
            {
                _speakerCapture = new WasapiLoopbackCapture(selectedDevice)
                {
                    WaveFormat = _waveFormat
                };
            }
            else
            {
                // Without a device argument the loopback capture records the default render
                // device.
                _speakerCapture = new WasapiLoopbackCapture
                {
                    WaveFormat = _waveFormat
                };
            }
            
            // The handler is attached before StartRecording so the first buffers are not missed.
            _speakerCapture.DataAvailable += OnDataAvailable!;
            _speakerCapture.StartRecording();
        }
        else if (_audioSource == AudioSourceType.MICROPHONE)
        {
            MMDevice? selectedDevice = null;
            
            if (!string.IsNullOrEmpty(_selectedMicrophone))
            {
                selectedDevice = _deviceEnumerator
                    .EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                    .FirstOrDefault(d => d.FriendlyName == _selectedMicrophone);
            }
            
            if (selectedDevice != null)
            {
                _microphoneCapture = new WasapiCapture(selectedDevice)
                {
                    WaveFormat = _waveFormat
                };
            }
            else
            {
                _microphoneCapture = new WasapiCapture
                {
                    WaveFormat = _waveFormat
                };
            }
            
            _microphoneCapture.DataAvailable += OnDataAvailable!;
            _microphoneCapture.StartRecording();
        }
    }
    
    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Only the first BytesRecorded bytes of e.Buffer are valid, so just those are copied into
        // a fresh array; for example, 3200 recorded bytes produce a 3200-byte chunk.
        var audioData = new byte[e.BytesRecorded];
        Buffer.BlockCopy(e.Buffer, 0, audioData, 0, e.BytesRecorded);
        AudioChunkAvailable?.Invoke(audioData);
    }
    
    public void Stop()
    {
        // Setting the field to null makes a second Stop, or Dispose after Stop, skip this branch.
        if (_audioSource == AudioSourceType.SPEAKER && _speakerCapture != null)
        {
            _speakerCapture.StopRecording();
            _speakerCapture.Dispose();
            _speakerCapture = null;
        }
        else if (_audioSource == AudioSourceType.MICROPHONE && _microphoneCapture != null)
        {
            _microphoneCapture.StopRecording();
            _microphoneCapture.Dispose();
            _microphoneCapture = null;
        }
    }
    
    public void Dispose()
    {
        Stop();
        _deviceEnumerator?.Dispose();
    }
}
