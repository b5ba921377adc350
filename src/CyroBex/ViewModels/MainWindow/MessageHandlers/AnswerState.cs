/*
 * Shared indexes of the streaming answer and request notice; -1 means none.
 */
namespace CyroBex.ViewModels.MainWindow.MessageHandlers;

public class AnswerState
{
    public int CurrentAnswerIndex { get; set; } = -1;
    public int RequestSentMessageIndex { get; set; } = -1;
}
