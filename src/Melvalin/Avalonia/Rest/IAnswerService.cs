using Melvalin.Avalonia.Chat;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Rest
{
    /// <summary>
    /// Определяет контракт для сервиса, отвечающего за получение и потоковую передачу ответов от AI.
    /// </summary>
    interface IAnswerService
    {
        /// <summary>
        /// Asynchronously streams an AI response based on the provided chat message handler and prompt.
        /// </summary>
        /// <param name="chatMessageHandler">The chat message handler used to manage the conversation and context for the AI
        /// response.</param>
        /// <param name="jsonPayload">The serialized request payload containing model settings, context, prompt, and request options.</param>
        /// <param name="screenShot">Indicates whether to include a screenshot in the AI request. Set to <see langword="true"/> to include a
        /// screenshot; otherwise, <see langword="false"/>.</param>
        /// <param name="reviewCode">Indicates whether the client requests code-review mode for this answer.</param>
        /// <param name="onPartialUpdate">A callback invoked with partial prompt content and response updates as they are streamed. The first
        /// parameter is the updated prompt text; the second is the incoming response fragment.</param>
        /// <param name="cancellationToken">A cancellation token that can be used to cancel the asynchronous operation.</param>
        /// <returns>A task that represents the asynchronous operation of streaming the AI answer.</returns>
        Task StreamAnswerAsync(
            AvaloniaChatMessageHandler chatMessageHandler,
            string jsonPayload,
            bool screenShot,
            bool reviewCode,
            Action<string, string> onPartialUpdate,
            CancellationToken cancellationToken = default);
    }
}
