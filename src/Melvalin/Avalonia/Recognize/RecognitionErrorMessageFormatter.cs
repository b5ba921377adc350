/*
 * Turns a recognition exception into a localized user message and adds a Bluetooth recommendation
 * when an audio device is unavailable. It also tells whether an error should be reported to the
 * server, which is every case except an unavailable audio device.
 */
using ChatWindow.Localization;
using Melvalin.Avalonia.Audio;

namespace Melvalin.Avalonia.Recognize
{
    internal static class RecognitionErrorMessageFormatter
    {
        public static string Format(System.Exception ex)
        {
            string message = TranslationManager.GetUiTranslation("error_voice_recognition") + ": " + ex.Message;
            if (ex is AudioDeviceUnavailableException audioEx)
            {
                return AudioDeviceUnavailableException.AppendBluetoothRecommendation(message);
            }

            return message;
        }

        public static bool ShouldReportToServer(System.Exception ex)
        {
            return ex is not AudioDeviceUnavailableException;
        }
    }
}
