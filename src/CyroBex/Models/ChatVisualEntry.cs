/*
 * Plain data pairing a line number with final and system flags, both false by default.
 */
namespace CyroBex.Models;

public class ChatVisualEntry
{
    public int LineNumber { get; set; }
    public bool IsFinal { get; set; } = false;
    public bool IsSystem { get; set; } = false;
}
