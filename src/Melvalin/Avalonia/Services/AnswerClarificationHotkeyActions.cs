/*
 * Converts clarification ids to and from hotkey action ids by adding or removing a fixed prefix,
 * and builds short display labels. Ids are trimmed in both directions, so " abc " becomes
 * "AnswerClarification:abc", which parses back to "abc".
 */
namespace Melvalin.Avalonia.Services;

internal static class AnswerClarificationHotkeyActions
{
    public const string ActionIdPrefix = "AnswerClarification:";
    public const string Category = "Уточнения";

    public static string CreateActionId(string clarificationId)
    {
        var normalizedId = NormalizeId(clarificationId);
        if (string.IsNullOrWhiteSpace(normalizedId))
            throw new ArgumentException("Clarification id cannot be empty.", nameof(clarificationId));
        return ActionIdPrefix + normalizedId;
    }

    /// <summary>
    /// The prefix is matched without regard to case, so "answerclarification:x" is also recognized.
    /// </summary>
    public static bool IsActionId(string? actionId)
        => !string.IsNullOrWhiteSpace(actionId)
        && actionId.StartsWith(ActionIdPrefix, StringComparison.OrdinalIgnoreCase);

    public static bool TryGetClarificationId(
        string? actionId,
        out string clarificationId)
    {
        clarificationId = string.Empty;
        if (!IsActionId(actionId))
            return false;
        // Only the text after the prefix is used. "AnswerClarification:   " gives an empty id, so
        // the method returns false.
        clarificationId = NormalizeId(
            actionId![ActionIdPrefix.Length..]);
        return !string.IsNullOrWhiteSpace(clarificationId);
    }

    public static string CreateDisplayName(string? text)
    {
        var value = (text ?? string.Empty).Trim();
        // Text longer than 45 characters is cut to 45 and "..." is appended, so a 60-character
        // text becomes 48 characters.
        if (value.Length > 45)
            value = value[..45] + "...";
        return string.IsNullOrWhiteSpace(value)
            ? "Уточнение"
            : "Уточнение: " + value;
    }

    private static string NormalizeId(string? value)
        => (value ?? string.Empty).Trim();
}
