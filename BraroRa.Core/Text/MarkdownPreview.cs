/*
 * Value types for a Markdown preview: blocks with a kind, text and level, where list blocks also
 * carry items with nesting depth and an optional number.
 */
namespace BraroRa.Core.Text;

public readonly record struct MarkdownListItem(string Text, int Depth, int? Number)
{
    public string Marker => Number is { } number ? $"{number}." : "•";
}

public readonly record struct MarkdownBlock(
    MarkdownBlockKind Kind,
    string Text,
    int Level = 0,
    IReadOnlyList<MarkdownListItem>? Items = null)
{
    /// <summary>
    /// A null Items reads as an empty list, so callers need no null check.
    /// </summary>
    public IReadOnlyList<MarkdownListItem> ListItems => Items ?? [];
}
