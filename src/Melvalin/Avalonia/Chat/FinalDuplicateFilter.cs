/*
 * Decides whether final text from an audio source should be dropped because it repeats the latest
 * stored message of the matching speaker. Microphone input is checked against the candidate's last
 * message, and any other source against the interviewer's.
 */
using System;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Chat
{
    internal static class FinalDuplicateFilter
    {
        public static bool ShouldIgnore(string finalText, AudioSourceType? source, Func<ChatRole, string> getLastMessageTextByRole)
        {
            if (!source.HasValue || getLastMessageTextByRole == null)
            {
                return false;
            }

            var previousRole = source.Value == AudioSourceType.MICROPHONE ? ChatRole.CANDIDATE : ChatRole.INTERVIEWER;
            var previousText = getLastMessageTextByRole(previousRole);

            if (string.IsNullOrWhiteSpace(previousText))
            {
                return false;
            }

            previousText = previousText.Trim();
            if (previousText.Length < 3)
            {
                return false;
            }

            // Prefix match ignoring case: a previous "Hello there" makes "hello there, again"
            // ignored, while previous texts under 3 characters never cause a match.
            if (!finalText.StartsWith(previousText, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            LogHelper.Log($"[FinalDuplicateFilter] ignored final from {source}; previous role {previousRole}");
            return true;
        }
    }
}
