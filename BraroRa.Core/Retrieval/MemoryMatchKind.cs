namespace BraroRa.Core.Retrieval;

/// <summary>Why a memory matched a search: its meaning (embedding) or its words.</summary>
public enum MemoryMatchKind
{
    Semantic,
    Keyword,
}
