/*
 * Pulls two kinds of candidate entities out of free text: uppercase ticker-like tokens and runs of
 * capitalised words. Each extractor is a lazy iterator that walks its regex matches in order,
 * filters them against a stop list, drops repeats within that one call, and yields a (normalised,
 * surface) pair. Tickers use the same string for both parts, while phrases are keyed by their
 * lowercase form.
 */
using System.Text.RegularExpressions;

namespace BraroRa.Core.Retrieval;

public static class EntityExtractor
{
    /// <summary>
    /// Matches 2 to 6 uppercase letters with an optional leading "$" and an optional one-letter
    /// suffix after a dot, so "$BRK.B" is matched whole.
    /// </summary>
    private static readonly Regex TickerRegex = new(
        @"\$?\b[A-Z]{2,6}(?:\.[A-Z])?\b",
        RegexOptions.Compiled);

    private static readonly Regex PhraseRegex = new(
        @"\b[A-Z][a-zA-Z]+(?:\s+[A-Z][a-zA-Z]+)+\b",
        RegexOptions.Compiled);

    private static readonly HashSet<string> LeadingStop = new(StringComparer.OrdinalIgnoreCase)
    {
        "The", "A", "An", "This", "That", "These", "Those",
        "My", "Your", "Our", "His", "Her", "Their", "Its",
        "It", "If", "And", "But", "Or", "So", "Then", "When", "While",
        "Since", "Because", "About", "After", "Before", "For", "From",
        "In", "On", "At", "To", "With", "As", "Of",
        "I", "We", "You", "They", "He", "She",
        "There", "Here",
        "What", "Which", "Who", "How", "Why"
    };

    private static readonly HashSet<string> TickerStop = new(StringComparer.Ordinal)
    {
        "OK", "TV", "US", "USA", "UK", "EU", "UN", "AI", "IT", "ID", "OS", "PC", "PR",
        "HR", "QA", "CEO", "CFO", "COO", "CTO", "CIO", "VP", "MD", "PhD", "ETF", "IPO",
        "GDP", "CPI", "API", "URL", "FAQ", "PM", "AM", "NO", "YES", "VS", "PS", "TL",
        "DR", "FYI", "ASAP", "LOL", "IMO", "AKA", "EPS", "PE", "PEG", "ROE", "ROIC",
        "YOY", "QOQ", "ATH", "USD", "EUR", "GBP"
    };

    public static IEnumerable<(string EntityNorm, string Surface)> ExtractTickers(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) yield break;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match m in TickerRegex.Matches(text))
        {
            var raw = m.Value.TrimStart('$');
            // Stop words are checked against the part before any dot, so "USD.X" is rejected just
            // like "USD".
            var core = raw.Split('.')[0];
            if (core.Length < 2 || TickerStop.Contains(core)) continue;
            // Repeats are detected after the "$" is stripped, so "$AAPL" and "AAPL" in the same
            // text yield only once.
            if (!seen.Add(raw)) continue;
            yield return (raw, raw);
        }
    }

    public static IEnumerable<(string EntityNorm, string Surface)> ExtractPhrases(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) yield break;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in PhraseRegex.Matches(text))
        {
            // A null separator array splits on any whitespace, including newlines inside the
            // match.
            var tokens = m.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList();
            while (tokens.Count > 0 && LeadingStop.Contains(tokens[0])) tokens.RemoveAt(0);
            // Leading stop words are stripped first, so "The Federal Reserve" becomes "Federal
            // Reserve", while "The Fed" shrinks to one token and is skipped.
            if (tokens.Count < 2) continue;
            var surface = string.Join(' ', tokens);
            if (surface.Length < 3) continue;
            // Repeats are compared ignoring case, so only the first spelling seen is returned.
            if (!seen.Add(surface)) continue;
            yield return (surface.ToLowerInvariant(), surface);
        }
    }
}
