/*
 * Keeps the question input line visible whenever the answer model selector is enabled on the main
 * form, using two boolean config keys that both default to true.
 */
namespace Melvalin.Avalonia.Services;

internal static class MainFormVisibilityPolicy
{
    internal const string QuestionInputKey = "ShowQuestionInputLine";
    internal const string AnswerModelSelectorKey = "ShowAnswerModelSelectorOnMainForm";
    internal const string QuestionInputRequiredMessage = "Строку ввода нельзя скрыть, пока включён выбор модели на главной форме.";

    internal static bool IsAnswerModelSelectorEnabled(JsonConfigStore config)
    {
        return config.GetBool(AnswerModelSelectorKey, true);
    }

    /// <summary>
    /// Returns the effective setting. It writes true back only when the stored value is false and
    /// the selector is on, and saves only if asked. Example: selector on, stored false gives true,
    /// which is written. Selector off, stored false returns false with no write.
    /// </summary>
    internal static bool EnsureQuestionInputEnabled(JsonConfigStore config, bool saveWhenChanged)
    {
        var storedEnabled = config.GetBool(QuestionInputKey, true);
        var effectiveEnabled = ResolveQuestionInputEnabled(IsAnswerModelSelectorEnabled(config), storedEnabled);

        if (effectiveEnabled == storedEnabled)
            return storedEnabled;

        config.SetBool(QuestionInputKey, true);
        if (saveWhenChanged)
            config.Save();

        return true;
    }

    /// <summary>
    /// Input is shown if either flag is true.
    /// </summary>
    internal static bool ResolveQuestionInputEnabled(bool answerModelSelectorEnabled, bool questionInputEnabled)
    {
        return answerModelSelectorEnabled || questionInputEnabled;
    }
}
