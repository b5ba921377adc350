namespace Melvalin.Avalonia.Services
{
    /// <summary>
    /// Owns the mutable multi-shot progress consumed by the first answer of a two-attempt exchange.
    /// </summary>
    public interface IMultiShotRequestState
    {
        /// <summary>
        /// Indicates whether the next answer still belongs to a multi-shot request.
        /// </summary>
        bool HasPendingMultiShotRequest { get; }

        /// <summary>
        /// Completes multi-shot progress without changing whether the answer updates knowledge context.
        /// </summary>
        /// <returns>
        /// Previous values, in order: force reference refresh for the current answer, then update knowledge context.
        /// </returns>
        (bool ForceRefresh, bool UpdateKnowledgeContext) CompleteMultiShotModeForExternalRequest();
    }
}
