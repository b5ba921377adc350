/*
 * Fixed audio format values: 16 kHz, mono, 16-bit samples. FrameSizeBytes is 16000 × 2 × 20 / 1000
 * = 640 bytes per 20 ms frame. Channels is not part of that formula, so the result holds only for
 * mono.
 */
namespace CyroBex.Models
{
    public static class AudioConst
    {
        public const int SampleRate = 16000;
        public const int Channels = 1; // mono
        public const int BitsPerSample = 16;
        public static readonly int BytesPerSample = BitsPerSample / 8;
        public const int BufferMilliseconds = 50;
        public const int FrameDurationMilliseconds = 20; // Длительность одного фрейма в мс
        public static readonly int FrameSizeBytes = SampleRate * BytesPerSample * FrameDurationMilliseconds / 1000;
        public const int SilenceThresholdDb = -50;
        public const int MaxRecordingMinutes = 120; // Максимальное время записи - 2 часа
    }
}
