namespace Melvalin.Avalonia.Chat;

internal sealed record CodeBlockContent(string Code, string Language);

/// <summary>
/// Splits a fenced block ("```lang\ncode\n```", the closing fence may still be missing while
/// streaming) into its code and language. Text without a fence is all code.
/// </summary>
internal static class CodeBlockParser
{
    private static readonly string[] MathLanguages = ["latex", "math", "tex", "katex"];
    private static readonly string[] DiagramLanguages = ["plantuml", "puml", "uml", "mermaid"];

    /// <summary>
    /// The fence's own language wins over the one passed in; with neither the language is
    /// "text" unless the code itself opens like a diagram.
    /// </summary>
    public static CodeBlockContent Parse(string text, string? language = null)
    {
        var normalized = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
        var trimmed = normalized.Trim();
        var fenceLanguage = string.Empty;
        var code = trimmed;

        var fence = trimmed.StartsWith("```", StringComparison.Ordinal) ? "```"
            : trimmed.StartsWith("~~~", StringComparison.Ordinal) ? "~~~"
            : null;
        if (fence is not null)
        {
            var firstLineEnd = trimmed.IndexOf('\n');
            fenceLanguage = (firstLineEnd < 0 ? trimmed[fence.Length..] : trimmed[fence.Length..firstLineEnd]).Trim();
            code = firstLineEnd < 0 ? string.Empty : trimmed[(firstLineEnd + 1)..];
            if (code.EndsWith(fence, StringComparison.Ordinal))
            {
                code = code[..^fence.Length];
            }

            code = code.TrimEnd('\n');
        }

        var chosen = string.IsNullOrWhiteSpace(fenceLanguage) ? language : fenceLanguage;
        return new CodeBlockContent(code, NormalizeLanguage(chosen, code));
    }

    /// <summary>
    /// Diagram names get one spelling ("PlantUML", "Mermaid"); other languages are kept as
    /// written. A blank language is guessed from the code's first line.
    /// </summary>
    public static string NormalizeLanguage(string? language, string? code)
    {
        var value = language?.Trim() ?? string.Empty;
        if (value.Length == 0)
        {
            var firstLine = (code ?? string.Empty).TrimStart().Split('\n')[0].Trim();
            if (firstLine.StartsWith("@startuml", StringComparison.OrdinalIgnoreCase))
            {
                return "PlantUML";
            }

            return MermaidFlowchartParser.HasFlowchartHeader(firstLine)
                || firstLine.StartsWith("sequenceDiagram", StringComparison.OrdinalIgnoreCase)
                || firstLine.StartsWith("classDiagram", StringComparison.OrdinalIgnoreCase)
                ? "Mermaid"
                : "text";
        }

        if (value.Equals("mermaid", StringComparison.OrdinalIgnoreCase))
        {
            return "Mermaid";
        }

        return value.Equals("plantuml", StringComparison.OrdinalIgnoreCase)
            || value.Equals("puml", StringComparison.OrdinalIgnoreCase)
            ? "PlantUML"
            : value;
    }

    public static bool IsMathLanguage(string? language)
    {
        return language is not null && MathLanguages.Contains(language.Trim(), StringComparer.OrdinalIgnoreCase);
    }

    public static bool IsDiagramLanguage(string? language)
    {
        return language is not null && DiagramLanguages.Contains(language.Trim(), StringComparer.OrdinalIgnoreCase);
    }
}
