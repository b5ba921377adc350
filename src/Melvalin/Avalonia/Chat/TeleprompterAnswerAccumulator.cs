namespace Melvalin.Avalonia.Chat;

/// <summary>
/// Joins the blocks of one answer (text and code bubbles, in the order they first reported) into
/// the text the teleprompter shows. A block reporting again replaces its own part only.
/// </summary>
internal sealed class TeleprompterAnswerAccumulator
{
    private readonly List<(object Block, string Text)> _blocks = [];

    public string UpdateCurrentAnswerTextForTeleprompter(object block, string text)
    {
        var index = _blocks.FindIndex(entry => ReferenceEquals(entry.Block, block));
        if (index >= 0)
        {
            _blocks[index] = (block, text);
        }
        else
        {
            _blocks.Add((block, text));
        }

        return string.Join("\n\n", _blocks.Select(entry => entry.Text).Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    public void Reset()
    {
        _blocks.Clear();
    }
}
