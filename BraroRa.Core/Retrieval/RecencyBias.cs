namespace BraroRa.Core.Retrieval;

/// <summary>Lifts newer memories above older ones of about the same score.</summary>
public static class RecencyBias
{
    /// <summary>Days after which the lift has halved.</summary>
    private const double HalfLifeDays = 30;

    /// <summary>The largest share of the score that recency can add.</summary>
    private const double MaxLift = 0.2;

    public static double Apply(double score, DateTimeOffset createdUtc, DateTimeOffset now)
    {
        var ageDays = Math.Max(0, (now - createdUtc).TotalDays);
        return score * (1 + MaxLift * Math.Pow(0.5, ageDays / HalfLifeDays));
    }
}
