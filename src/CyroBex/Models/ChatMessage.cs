/*
 * One chat entry. Each new instance gets its own Guid and a local-time timestamp of its creation,
 * and its system, final and deleted flags start false.
 */
namespace CyroBex.Models;

using System;

public class ChatMessage
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public ChatRole Role { get; set; }
    public string Text { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public bool IsSystem { get; set; } = false;
    public bool IsFinal { get; set; } = false;
    public bool IsDeleted { get; set; } = false;
}
