/*
 * Session history speakers, with None as the zero, default member.
 */
namespace Melvalin.Avalonia.Models
{
    enum SessionHistorySpeaker
    {
        None,
        Human,
        Ai,
        Interviewer,
        Candidate,
        Translation,
        System,
    }
}
