namespace Melvalin.Avalonia.Services;

internal static partial class AppState
{
    public static AnswerProcessor? AnswerProcessor { get; set; }
}
