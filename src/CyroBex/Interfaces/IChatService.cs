/*
 * Declares chat-history operations; AddMessage and AddErrorMessage return an int, and
 * UpdatePartial, FinalizePartial and DeleteMessage address a message by an int index.
 */
using CyroBex.Models;
using System.Collections.Generic;

namespace CyroBex.Interfaces
{
    /// <summary>
    /// Сервис для управления историей сообщений чата.
    /// </summary>
    public interface IChatService
    {
        int AddMessage(string text, ChatRole role = ChatRole.User);
        int AddErrorMessage(string text);
        void UpdatePartial(int index, string text);
        void FinalizePartial(int index);
        /// <summary>
        /// onlyActive defaults to true, so callers get the filtered history unless they pass false.
        /// </summary>
        IReadOnlyList<ChatMessage> GetHistory(bool onlyActive = true);
        void Clear();
        void DeleteMessage(int index);
        void RefreshTheme();
    }
}
