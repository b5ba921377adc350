/*
 * Keeps the most recent stretch of raw audio bytes in a fixed-size circular array and exports it
 * as a WAV file. AddSamples and GetLastDurationWav share the array under one lock, and WAV
 * encoding runs after the lock is released.
 */
using System;
using System.IO;
using NAudio.Wave;

namespace Melvalin.Avalonia.Audio;

internal sealed class AudioRingBuffer
{
    private readonly WaveFormat _format;
    private readonly byte[] _buffer;
    private readonly object _sync = new();
    private int _writePosition;
    private bool _filled;

    /// <summary>
    /// Capacity is the given duration's worth of bytes, but never less than one second: at 16 kHz
    /// mono 16-bit that is 32000 bytes per second, so 5 s gives 160000 bytes and 0.5 s still gives
    /// 32000.
    /// </summary>
    public AudioRingBuffer(WaveFormat format, TimeSpan duration)
    {
        _format = format;
        var bytesPerSecond = format.SampleRate * format.Channels * format.BitsPerSample / 8;
        _buffer = new byte[Math.Max(bytesPerSecond, (int)(bytesPerSecond * duration.TotalSeconds))];
    }

    public void AddSamples(byte[] data, int offset, int count)
    {
        if (data.Length == 0 || count <= 0)
        {
            return;
        }

        lock (_sync)
        {
            // Writes byte by byte with wraparound, so when count exceeds the capacity only the
            // last capacity bytes remain.
            for (var i = 0; i < count; i++)
            {
                _buffer[_writePosition] = data[offset + i];
                _writePosition = (_writePosition + 1) % _buffer.Length;

                if (_writePosition == 0)
                {
                    _filled = true;
                }
            }
        }
    }

    public byte[] GetLastDurationWav()
    {
        byte[] ordered;

        lock (_sync)
        {
            // Once the buffer is full, the oldest byte sits at the write position, so the copy
            // runs from there to the end and then from the start, giving the bytes in time order.
            ordered = new byte[_filled ? _buffer.Length : _writePosition];

            if (_filled)
            {
                Buffer.BlockCopy(_buffer, _writePosition, ordered, 0, _buffer.Length - _writePosition);
                Buffer.BlockCopy(_buffer, 0, ordered, _buffer.Length - _writePosition, _writePosition);
            }
            else
            {
                Buffer.BlockCopy(_buffer, 0, ordered, 0, _writePosition);
            }
        }

        using var stream = new MemoryStream();
        using (var writer = new WaveFileWriter(stream, _format))
        {
            writer.Write(ordered, 0, ordered.Length);
        }

        return stream.ToArray();
    }
}
