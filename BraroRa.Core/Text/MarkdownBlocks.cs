using System.Text;

namespace BraroRa.Core.Text;

/// <summary>
/// Splits assistant prose into renderable blocks (headings, lists, quotes, rules, paragraphs).
/// Models can't be stopped from writing Markdown, and MAUI Blazor WebView and Avalonia have no
/// Markdown renderer, so the app reads the structure itself and renders it with real markup — all
/// shared, and testable without a UI.
/// </summary>
public static class MarkdownBlocks
{
    /// <summary>Nested list items are indented by this many spaces per level.</summary>
    private const int IndentPerLevel = 2;

    public static IReadOnlyList<MarkdownBlock> Parse(string markdown)
    {
        var blocks = new List<MarkdownBlock>();
        if (string.IsNullOrEmpty(markdown))
        {
            return blocks;
        }

        // CRLF must be replaced before lone CR. Otherwise "\r\n" would become two breaks and
        // insert a false blank line.
        var lines = markdown
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Split('\n');

        var i = 0;
        while (i < lines.Length)
        {
            var raw = lines[i];
            // Block detection ignores indentation, but raw keeps it because list parsing needs the
            // indent to decide nesting.
            var line = raw.TrimStart();

            // Fenced code block: everything up to the closing fence is verbatim.
            if (line.StartsWith("```", StringComparison.Ordinal))
            {
                // An unclosed fence takes the rest of the input as code, so a reply cut off
                // mid-block still renders as code.
                i++;
                var code = new StringBuilder();
                while (i < lines.Length && !IsFenceClose(lines[i]))
                {
                    code.Append(lines[i++]).Append('\n');
                }
                if (i < lines.Length) i++; // consume the closing fence if present
                blocks.Add(new MarkdownBlock(MarkdownBlockKind.Code, code.ToString().TrimEnd('\n')));
                continue;
            }

            // This runs after the fence check, so blank lines inside code blocks are kept.
            if (string.IsNullOrWhiteSpace(raw))
            {
                i++;
                continue;
            }

            var heading = HeadingLevel(line);
            if (heading > 0)
            {
                // Example: "## Plan" gives level 2 with text "Plan".
                blocks.Add(new MarkdownBlock(MarkdownBlockKind.Heading, line[heading..].TrimStart(), Level: heading));
                i++;
                continue;
            }

            // This must come before the list check, because "* * *" would otherwise also match as
            // a bullet.
            if (IsHorizontalRule(line))
            {
                blocks.Add(new MarkdownBlock(MarkdownBlockKind.Rule, string.Empty));
                i++;
                continue;
            }

            if (IsItem(raw, out _, out _, out _))
            {
                blocks.Add(ParseList(lines, ref i));
                continue;
            }

            if (line.StartsWith(">", StringComparison.Ordinal))
            {
                var quote = new StringBuilder();
                // A quote runs until a blank line.
                while (i < lines.Length && !string.IsNullOrWhiteSpace(lines[i]))
                {
                    var l = lines[i].TrimStart();
                    if (!l.StartsWith(">", StringComparison.Ordinal))
                    {
                        // A lazy continuation is a line of the quote only if it belongs to it.
                        if (StartsNewBlock(lines[i]) || IsItem(lines[i], out _, out _, out _))
                        {
                            break;
                        }
                        quote.Append(l).Append('\n');
                    }
                    else
                    {
                        // Only one marker is stripped: "> hi" gives "hi".
                        quote.Append(l[1..].TrimStart()).Append('\n');
                    }
                    i++;
                }
                blocks.Add(new MarkdownBlock(MarkdownBlockKind.Quote, quote.ToString().TrimEnd('\n')));
                continue;
            }

            // Paragraph: lazy continuation lines are joined with breaks until a blank line or
            // the start of another block. Markdown demands paragraphs be blank-line separated,
            // but models frequently stream three sentences on consecutive lines without one, so
            // a run of consecutive text lines is accumulated into a single paragraph rather than
            // emitted one paragraph per line.
            var paragraph = new StringBuilder();
            while (i < lines.Length && !string.IsNullOrWhiteSpace(lines[i]))
            {
                var text = lines[i].TrimStart();
                var trimmed = text.TrimEnd();

                // Setext heading: a run of dashes under the first line. Only when there's
                // actually text above, since a lone `---` under nothing is a rule, not a heading.
                if (paragraph.Length > 0 && trimmed.Length >= 3 && trimmed.All(c => c == '-'))
                {
                    blocks.Add(new MarkdownBlock(MarkdownBlockKind.Heading, paragraph.ToString(), Level: 2));
                    paragraph.Clear();
                    i++;
                    continue;
                }

                // Breaking leaves i on this line, so the outer loop parses it as its own block.
                if (text.StartsWith("```", StringComparison.Ordinal)
                    || HeadingLevel(text) > 0
                    || IsHorizontalRule(text)
                    || IsItem(lines[i], out _, out _, out _)
                    || text.StartsWith(">", StringComparison.Ordinal))
                {
                    break;
                }

                if (paragraph.Length > 0)
                {
                    paragraph.Append('\n');
                }
                paragraph.Append(text);
                i++;
            }
            // After a setext heading the buffer may be empty, and nothing is emitted for it.
            if (paragraph.Length > 0)
            {
                blocks.Add(new MarkdownBlock(MarkdownBlockKind.Paragraph, paragraph.ToString()));
            }
        }

        return blocks;
    }

    // --- Lists -----------------------------------------------------------------

    /// <summary>
    /// Reads a run of list items, tracking nesting by indentation so `  - x` becomes a sub-list
    /// under the `- ` above it instead of a second top-level item. Ordered levels keep their own
    /// counter, so `1.` `2.` nested two-wide reads as `1.` `2.` again rather than continuing the
    /// parent's numbering.
    /// </summary>
    private static MarkdownBlock ParseList(string[] lines, ref int i)
    {
        var items = new List<MarkdownListItem>();
        var counters = new Dictionary<int, int>();
        var orderedness = new Dictionary<int, bool>();

        // Nesting is measured relative to the first item's indent.
        var topIndent = IndentOf(lines[i]);
        var stack = new List<int> { topIndent };
        // The top level's kind is fixed by the first item: true only if it is numbered.
        var topOrdered = IsItem(lines[i], out _, out var firstOrdered, out _) && firstOrdered;

        while (i < lines.Length)
        {
            var line = lines[i];

            if (string.IsNullOrWhiteSpace(line))
            {
                // A blank line between items keeps the list open; one followed by more text doesn't.
                var j = i + 1;
                while (j < lines.Length && string.IsNullOrWhiteSpace(lines[j])) j++;
                // Trailing blank lines are consumed so the outer loop doesn't revisit them.
                if (j >= lines.Length)
                {
                    i = j;
                    break;
                }
                // After a blank line, non-item text continues the list only if it is indented at
                // least two past the top indent.
                if (!IsItem(lines[j], out _, out _, out _) && IndentOf(lines[j]) < topIndent + IndentPerLevel)
                {
                    break;
                }
                i = j;
                continue;
            }

            if (IsHorizontalRule(line)) break;

            if (IsItem(line, out var indent, out var ordered, out var content))
            {
                // DepthFor pops and pushes frames on the stack as a side effect.
                var depth = DepthFor(stack, indent);

                // Switching between bullets and numbers at the top level starts a new list.
                if (depth == 0 && ordered != topOrdered)
                {
                    break;
                }

                // Anything deeper than this item is someone else's business now.
                foreach (var d in counters.Keys.Where(d => d > depth).ToList())
                {
                    // Dropping deeper counters makes a later nested ordered list start again from
                    // its own first number.
                    counters.Remove(d);
                    orderedness.Remove(d);
                }

                // 1. then * at the same depth is two lists, not one — the frame was built for ordered.
                if (orderedness.TryGetValue(depth, out var levelOrdered) && levelOrdered != ordered)
                {
                    if (depth == 0) break;
                    // At a nested level, a kind switch restarts that level's numbering instead of
                    // ending the list.
                    counters.Remove(depth);
                }
                orderedness[depth] = ordered;

                int? number = null;
                if (ordered)
                {
                    // The first item at a depth sets the start, so "3." then "4." numbers as 3 and
                    // 4.
                    if (!counters.TryGetValue(depth, out var n)) n = StartNumber(line);
                    number = n;
                    counters[depth] = n + 1;
                }

                items.Add(new MarkdownListItem(content, depth, number));
                i++;
                continue;
            }

            // A continuation line that's indented past the marker belongs to the item above it. A
            // fence, even an indented one, ends the list so its code is read as a code block.
            if (items.Count > 0 && !line.TrimStart().StartsWith("```", StringComparison.Ordinal)
                && (IndentOf(line) > 0 || !StartsNewBlock(line)))
            {
                // Continuation text joins the previous item with a single space. Unindented text
                // also continues unless it starts another block.
                var last = items[^1];
                items[^1] = last with { Text = last.Text + " " + line.Trim() };
                i++;
                continue;
            }

            break;
        }
        return new MarkdownBlock(MarkdownBlockKind.List, string.Empty, Items: items);
    }

    private static bool IsFenceClose(string line)
    {
        var t = line.Trim();
        // A closing fence is a line of only backticks, at least three. Text after them means the
        // line is not a close.
        return t.Length >= 3 && t.All(c => c == '`');
    }

    /// <summary>
    /// Pops the frames back to the right depth for this indent and returns that depth (0 = top).
    /// An item indented past the last frame starts a new, deeper one.
    /// </summary>
    private static int DepthFor(List<int> stack, int indent)
    {
        // Pop frames deeper than this indent, but never the top frame.
        while (stack.Count > 1 && indent < stack[^1])
        {
            stack.RemoveAt(stack.Count - 1);
        }
        // Nesting needs at least two extra spaces. With stack [0], indent 2 pushes to depth 1, and
        // a later indent 1 pops back to depth 0.
        if (indent >= stack[^1] + IndentPerLevel)
        {
            stack.Add(indent);
        }
        return stack.Count - 1;
    }

    private static bool StartsNewBlock(string line)
    {
        var t = line.TrimStart();
        return t.StartsWith("```", StringComparison.Ordinal)
            || HeadingLevel(t) > 0
            || IsHorizontalRule(t)
            || t.StartsWith(">", StringComparison.Ordinal);
    }

    /// <summary>Leading whitespace with tabs counted as two spaces, which is how most renderers treat them.</summary>
    private static int IndentOf(string line)
    {
        var width = 0;
        foreach (var c in line)
        {
            // A tab counts as two columns, the same as one nesting level.
            if (c == ' ') width++;
            else if (c == '\t') width += IndentPerLevel;
            else break;
        }
        return width;
    }

    /// <summary>CommonMark uses the first number of an ordered list, so `3.` `4.` ... doesn't restart at 1.</summary>
    private static int StartNumber(string line)
    {
        var t = line.TrimStart();
        var digits = 0;
        while (digits < t.Length && char.IsDigit(t[digits])) digits++;
        // "0." starts at 1 because of Math.Max. A digit run too long for int also falls back to 1.
        return digits > 0 && int.TryParse(t[..digits], out var n) ? Math.Max(1, n) : 1;
    }

    private static bool IsItem(string line, out int indent, out bool ordered, out string content)
    {
        indent = IndentOf(line);
        var t = line.TrimStart();
        if (IsUnordered(t))
        {
            ordered = false;
            // Skips the marker character and its required space.
            content = t[2..].TrimStart();
            return true;
        }
        if (IsOrdered(t, out var rest))
        {
            ordered = true;
            content = rest.TrimStart();
            return true;
        }
        ordered = false;
        content = string.Empty;
        return false;
    }

    // --- Primitives exposed for tests -----------------------------------------

    /// <returns>1-6 for a valid ATX heading (`#` then a space), else 0.</returns>
    public static int HeadingLevel(string s)
    {
        var hashes = 0;
        while (hashes < s.Length && s[hashes] == '#') hashes++;
        // "#Title", "#" alone and seven or more hashes all return 0, because a space must follow
        // one to six hashes.
        return hashes is >= 1 and <= 6 && hashes < s.Length && s[hashes] == ' ' ? hashes : 0;
    }

    /// <summary>`---`, `***` or `___` on its own line (spaces between them allowed).</summary>
    public static bool IsHorizontalRule(string s)
    {
        // Inner spaces are removed so "- - -" counts as a rule.
        var t = s.Trim().Replace(" ", "");
        return t.Length >= 3 && (t.All(c => c == '-') || t.All(c => c == '*') || t.All(c => c == '_'));
    }

    public static bool IsUnordered(string s) =>
        s.StartsWith("- ", StringComparison.Ordinal)
        || s.StartsWith("* ", StringComparison.Ordinal)
        || s.StartsWith("+ ", StringComparison.Ordinal);

    public static bool IsOrdered(string s, out string content)
    {
        content = string.Empty;
        var digits = 0;
        while (digits < s.Length && char.IsDigit(s[digits])) digits++;
        // Digits with nothing after them, like "12", are not an item.
        if (digits == 0 || digits >= s.Length) return false;
        if ((s[digits] == '.' || s[digits] == ')') && digits + 1 < s.Length && s[digits + 1] == ' ')
        {
            // Skips the digits, the marker and its space: "12) x" gives "x".
            content = s[(digits + 2)..];
            return true;
        }
        return false;
    }
}
