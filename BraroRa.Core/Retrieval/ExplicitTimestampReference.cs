/*
 * Finds the first "YYYY-MM-DD HH:mm" moment in text, optionally followed by seconds and optionally
 * wrapped in square brackets. It then builds a DateTimeOffset at the caller's offset plus a
 * minute-precision label. Seconds are matched but never parsed, so they always become zero.
 * Impossible values such as month 13 or hour 25 make it return false instead of throwing.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace BraroRa.Core.Retrieval;

public static class ExplicitTimestampReference
{
    private const RegexOptions Opts = RegexOptions.Compiled | RegexOptions.CultureInvariant;

    private static readonly Regex Moment = new(
        @"\[?\s*(\d{4})-(\d{2})-(\d{2})[ T](\d{2}):(\d{2})(?::(\d{2}))?\s*\]?",
        Opts);

    public static bool TryDetect(string? text, TimeSpan localOffset, out Reference reference)
    {
        reference = default;
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Only the first match in the text is used; any later timestamps are ignored.
        var match = Moment.Match(text);
        if (!match.Success) return false;

        var parts = new int[6];
        for (var i = 0; i < 5; i++)
        {
            // NumberStyles.None accepts bare digits only, and the loop reads groups 1 to 5,
            // leaving the seconds group unread.
            if (!int.TryParse(match.Groups[i + 1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out parts[i]))
                return false;
        }

        DateTimeOffset local;
        try
        {
            local = new DateTimeOffset(
                parts[0], parts[1], parts[2], parts[3], parts[4], 0, localOffset);
        }
        catch (ArgumentOutOfRangeException)
        {
            // The regex checks only digit counts, so range errors from the constructor are the
            // only check on calendar validity.
            return false;
        }

        reference = new Reference(local, local.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        return true;
    }

    public readonly record struct Reference(DateTimeOffset Local, string Label);
}
