namespace Melvalin.Avalonia.Services;

/// <summary>
/// Shortens personal data before it reaches the log.
/// </summary>
internal static class LogSanitizer
{
    /// <summary>
    /// "john.smith@mail.com" gives "jo***@mail.com"; text without "@" keeps only its first two characters.
    /// </summary>
    public static string MaskEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return "<empty>";

        var value = email.Trim();
        var at = value.IndexOf('@');
        var local = at >= 0 ? value[..at] : value;
        var domain = at >= 0 ? value[at..] : string.Empty;
        return (local.Length <= 2 ? local : local[..2]) + "***" + domain;
    }

    /// <summary>
    /// Keeps the first 8 characters of an id.
    /// </summary>
    public static string ShortId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return "<empty>";

        var value = id.Trim();
        return value.Length <= 8 ? value : value[..8] + "...";
    }

    public static string Truncate(string? text, int maxLength = 300)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        return text.Length <= maxLength ? text : text[..maxLength] + "...";
    }
}
