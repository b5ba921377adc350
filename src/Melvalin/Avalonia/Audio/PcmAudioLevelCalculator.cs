/*
 * Turns a little-endian 16-bit PCM buffer into a 0–1 level: it takes the RMS of the samples scaled
 * to about ±1 and returns zero at or below a 0.006 noise floor. Above the floor the level is
 * log-scaled, so an RMS of 0.65 or more gives 1.
 */
using System;

namespace Melvalin.Avalonia.Audio;

internal static class PcmAudioLevelCalculator
{
    private const double NoiseFloor = 0.006;
    private const double FullVisualLevel = 0.65;

    public static double CalculateNormalizedLevel(ReadOnlySpan<byte> pcm16)
    {
        var sampleCount = pcm16.Length / 2;
        if (sampleCount == 0)
        {
            return 0;
        }

        double sum = 0;
        for (var index = 0; index + 1 < pcm16.Length; index += 2)
        {
            var sample = (short)(pcm16[index] | (pcm16[index + 1] << 8)) / 32768.0;
            sum += sample * sample;
        }

        var rms = Math.Sqrt(sum / sampleCount);
        if (rms <= NoiseFloor)
        {
            return 0;
        }

        // An RMS near 0.0624, the geometric mean of the two bounds, maps to 0.5.
        return Math.Clamp(Math.Log(rms / NoiseFloor) / Math.Log(FullVisualLevel / NoiseFloor), 0, 1);
    }
}
