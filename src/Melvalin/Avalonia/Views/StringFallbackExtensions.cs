/*
 * Lets callers write value.Or(fallback) to replace null, empty or whitespace-only strings.
 */
namespace Melvalin.Avalonia.Views;

internal static class StringFallbackExtensions
{
    public static string Or(this string value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value;
}
