namespace Melvalin.Avalonia.Services;

/// <summary>
/// While false, the settings UI hides the knowledge base.
/// </summary>
static class SettingsFeatureAvailability
{
    /// <summary>
    /// База знаний временно скрыта, чтобы не предлагать ненадежную функцию в пользовательском UI.
    /// </summary>
    public static readonly bool IsKnowledgeBaseVisible = false;
}
