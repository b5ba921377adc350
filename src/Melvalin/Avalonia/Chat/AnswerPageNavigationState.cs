namespace Melvalin.Avalonia.Chat;

/// <summary>
/// What the answer page buttons show. PageNumber is one-based, 0 when there are no pages.
/// </summary>
internal sealed record AnswerPageNavigationState(
    bool IsVisible,
    bool CanGoBack,
    bool CanGoForward,
    bool CanGoLatest,
    int PageNumber,
    int PageCount);
