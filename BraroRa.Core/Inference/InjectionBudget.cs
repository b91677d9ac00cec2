namespace BraroRa.Core.Inference;

/// <summary>
/// Budget split helpers for the injection block. All token counts are tokens of the model
/// serving the block (the brain); the consumer sizes them with its own char estimate.
/// </summary>
public static class InjectionBudget
{
    /// <summary>Floor, and a hit's own reserve, for one memory's section budget.</summary>
    public const int MinHitTokens = 48;

    /// <summary>The extras' share of the remaining budget, in tenths — 6/10.</summary>
    private const int ExtrasShareTenths = 6;

    /// <summary>
    /// The most tokens one memory's spoke section may spend out of the section budget. A
    /// single expected hit (or none) gets the whole budget, and an empty budget earns nothing:
    /// <c>min(clamp(B / hits, 48, max(48, B / 3)), B)</c>.
    /// </summary>
    public static int PerHitCap(int sectionBudget, int expectedHits)
    {
        if (sectionBudget <= 0)
        {
            return 0;
        }
        if (expectedHits <= 1)
        {
            return sectionBudget;
        }
        // expectedHits is at least 2 here, so the Max guard never changes the divisor. With B =
        // 300 and 4 hits, share = 75 and reserve = 100, so the cap is 75.
        var share = sectionBudget / Math.Max(1, expectedHits);
        var reserve = Math.Max(MinHitTokens, sectionBudget / 3);
        // The final Min matters when the budget is below 48. With B = 30 and 3 hits, the clamp
        // lifts 10 to 48, and Min brings it back to 30. With B = 60 and 4 hits, the cap is 48.
        return Math.Min(Math.Clamp(share, MinHitTokens, reserve), sectionBudget);
    }

    /// <summary>
    /// Splits what a hit left of the remaining budget between the related pool and the
    /// temporal-links section — 6/10 and the rest, the consumer's arithmetic made shared.
    /// </summary>
    public static (int Related, int Links) SplitRemaining(int remaining)
    {
        if (remaining <= 0)
        {
            return (0, 0);
        }
        // Integer division rounds the related share down, so the odd token goes to links. With 7
        // remaining, related gets 4 and links gets 3.
        var related = remaining * ExtrasShareTenths / 10;
        return (related, remaining - related);
    }
}
