using BraroRa.Core.Domain;

namespace BraroRa.Core.Retrieval;

/// <summary>
/// Represents a search result that combines a memory object with its associated relevance score and matching method.
/// </summary>
/// <remarks>Use this type to access the memory itself, evaluate how closely it matches a query using the score
/// property, and determine the type of match through the match kind property.</remarks>
/// <param name="Memory">The memory object that matches the search criteria.</param>
/// <param name="Score">The relevance score indicating how closely the memory matches the search query.</param>
/// <param name="MatchKind">The method used to match the memory to the query.</param>
public sealed record MemorySearchResult(
    Memory Memory,
    double Score,
    MemoryMatchKind MatchKind
);
