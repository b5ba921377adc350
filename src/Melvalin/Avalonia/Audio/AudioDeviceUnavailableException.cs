/*
 * An exception for an audio device that cannot be used, plus a helper that appends two fixed hints
 * to an error message: one about Bluetooth devices and one about reselecting devices in the audio
 * settings.
 */
namespace Melvalin.Avalonia.Audio;

internal sealed class AudioDeviceUnavailableException(string message) : InvalidOperationException(message)
{
    private const string BluetoothDeviceRecommendation =
        "Если вы используете bluetooth устройство и ошибка часто повторяется, то рекомендуется использовать проводную гарнитуру.";
    private const string AudioSettingsRecommendation =
        "Также попробуйте зайти в Настройки->Аудио и повторно выбрать устройства";

    public static string AppendBluetoothRecommendation(string message)
    {
        return AppendRecommendation(AppendRecommendation(message, BluetoothDeviceRecommendation), AudioSettingsRecommendation);
    }

    /// <summary>
    /// A blank message becomes the hint alone, and a message already containing the hint is
    /// returned unchanged, so repeated calls never duplicate it.
    /// </summary>
    private static string AppendRecommendation(string message, string recommendation)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return recommendation;
        }

        if (message.Contains(recommendation, StringComparison.Ordinal))
        {
            return message;
        }

        return $"{message}{Environment.NewLine}{recommendation}";
    }
}
