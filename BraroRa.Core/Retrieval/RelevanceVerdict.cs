using System;
using System.Collections.Generic;

namespace BraroRa.Core.Retrieval
{
    /// <summary>
    /// The relevance judge's answers for one batch.
    ///
    /// <c>Keep</c> are candidate-sheet numbers.
    ///
    /// <c>Understood == false</c> and <c>Keep</c> empty means the reply does not carry the shape of an
    /// answer.
    /// </summary>
    public readonly record struct RelevanceVerdict(
        bool Understood,
        IReadOnlyList<int> Keep)
    {
        /// <summary>
        /// The reply could not be read; callers tell this apart from None only by Understood.
        /// </summary>
        public static readonly RelevanceVerdict Unreadable = new(false, Array.Empty<int>());
        /// <summary>
        /// The reply was read but keeps no candidate.
        /// </summary>
        public static readonly RelevanceVerdict None = new(true, Array.Empty<int>());
    }
}
