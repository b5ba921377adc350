using Melvalin.Avalonia.Audio;
using NAudio.Wave;

namespace Melvalin.Tests;

public sealed class AudioRingBufferTests
{
    [Fact]
    public void WavHoldsOnlyTheNewestSecondInTimeOrder()
    {
        // 8 kHz 8-bit mono: one second is 8000 bytes, the buffer's minimum.
        var format = new WaveFormat(8000, 8, 1);
        var buffer = new AudioRingBuffer(format, TimeSpan.Zero);
        // 251 divides neither 2000 nor 6000, so a shifted or reordered copy would not compare
        // equal.
        var audio = Enumerable.Range(0, 10000).Select(i => (byte)(i % 251)).ToArray();
        buffer.AddSamples(audio, 0, 6000);
        // 10000 bytes into an 8000-byte buffer: the first 2000 are overwritten and the second add
        // wraps.
        buffer.AddSamples(audio, 6000, 4000);

        using var reader = new WaveFileReader(new MemoryStream(buffer.GetLastDurationWav()));
        var pcm = new byte[reader.Length];
        reader.ReadExactly(pcm);

        Assert.Equal(format.SampleRate, reader.WaveFormat.SampleRate);
        Assert.Equal(audio[2000..], pcm);
    }
}

public sealed class PcmAudioLevelCalculatorTests
{
    private static byte[] Samples(params short[] values) =>
        values.SelectMany(value => new[] { (byte)(value & 0xFF), (byte)((value >> 8) & 0xFF) }).ToArray();

    [Fact]
    public void LevelIsZeroAtTheNoiseFloorAndOneAtLoudSignal()
    {
        // Peaks of 100 stay below the noise floor and give exactly 0.
        Assert.Equal(0, PcmAudioLevelCalculator.CalculateNormalizedLevel(Samples(100, -100, 50)));
        Assert.Equal(1, PcmAudioLevelCalculator.CalculateNormalizedLevel(Samples(30000, -30000)));
        // RMS 0.0624 (2045 of 32768) sits halfway on the log scale.
        Assert.Equal(0.5, PcmAudioLevelCalculator.CalculateNormalizedLevel(Samples(2045, -2045)), 2);
        // A single byte is no whole 16-bit sample and gives 0.
        Assert.Equal(0, PcmAudioLevelCalculator.CalculateNormalizedLevel([0x10]));
    }
}
