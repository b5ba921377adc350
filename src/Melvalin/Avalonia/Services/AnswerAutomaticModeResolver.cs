/*
 * Reports whether automatic answering is on, which holds only for AUTO recognition.
 */
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

internal static class AnswerAutomaticModeResolver
{
    public static bool IsEnabled(RecognizeMode recognizeMode)
        => recognizeMode == RecognizeMode.AUTO;
}
