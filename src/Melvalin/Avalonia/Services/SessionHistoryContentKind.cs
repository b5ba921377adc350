namespace Melvalin.Avalonia.Services;

/// <summary>
/// How a session history entry's content is treated: as Markdown or as code.
/// </summary>
internal enum SessionHistoryContentKind
{
    Markdown,
    Code
}
