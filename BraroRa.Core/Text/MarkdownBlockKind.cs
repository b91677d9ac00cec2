/*
 * The kinds of block a markdown text can be made of.
 */
namespace BraroRa.Core.Text;

public enum MarkdownBlockKind
{
    Paragraph,
    Heading,
    List,
    Quote,
    Code,
    Rule,
}
