using System.Text.RegularExpressions;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Removes the build machine's source folders from stack traces: " in C:\work\src\Foo.cs:line 5"
/// becomes " in Foo.cs:line 5".
/// </summary>
internal static partial class SourcePathSanitizer
{
    public static string Sanitize(string? text)
    {
        return string.IsNullOrEmpty(text) ? text ?? string.Empty : SourcePathRegex().Replace(text, " in ");
    }

    [GeneratedRegex(@" in (?:[A-Za-z]:)?[\\/][^\r\n:]*[\\/](?=[^\\/\r\n]+:line \d+)", RegexOptions.CultureInvariant)]
    private static partial Regex SourcePathRegex();
}
