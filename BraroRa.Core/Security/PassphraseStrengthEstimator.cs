namespace BraroRa.Core.Security;

/// <summary>
/// How strong a master passphrase is, either as the user typed it themselves
/// or as a passphrase the app generated.
/// </summary>
public static class PassphraseStrengthEstimator
{
    /// <summary>
    /// Strength of a passphrase the user typed: the size of the character
    /// classes it uses, less a penalty for runs of repeated or neighbouring
    /// characters.
    /// </summary>
    public static PassphraseStrength OfTyped(string passphrase)
    {
        if (string.IsNullOrEmpty(passphrase))
            return new PassphraseStrength(0.0, false);

        var bits = CharacterClassBits(passphrase);
        bits -= PredictableRunPenalty(passphrase);

        // The penalty can be larger than the class bits, so the result is clamped at zero.
        return new PassphraseStrength(Math.Max(0.0, bits), false);
    }

    /// <summary>
    /// Strength of a passphrase the app generated, whose bits are already
    /// known from the word lists it was drawn from.
    /// </summary>
    public static PassphraseStrength OfGenerated(double bits)
    {
        return new PassphraseStrength(Math.Max(0.0, bits), true);
    }

    private static double CharacterClassBits(string passphrase)
    {
        var poolSize = 0;

        // Any non-ASCII letter also counts toward these classes, because char.IsLower and
        // char.IsUpper are not limited to A–Z.
        if (passphrase.Any(char.IsLower))
            poolSize += 26;
        if (passphrase.Any(char.IsUpper))
            poolSize += 26;
        if (passphrase.Any(char.IsDigit))
            poolSize += 10;
        if (passphrase.Any(c => !char.IsLetterOrDigit(c)))
            poolSize += 32;

        // With a pool of one or none, log2 gives 0 or negative infinity, so the result is fixed at
        // 0.0.
        return poolSize > 1
            ? passphrase.Length * Math.Log2(poolSize)
            : 0.0;
    }

    // A character that repeats the previous one or is next to it ("aa",
    // "ab", "ba") adds little, so most of its share of the bits is taken back.
    private static double PredictableRunPenalty(string passphrase)
    {
        // This is the average share per character; for example "abc" uses only lower case, so each
        // character is worth log2(26), about 4.7 bits.
        var bitsPerCharacter = CharacterClassBits(passphrase) / Math.Max(1, passphrase.Length);

        var predictable = 0;
        for (var i = 1; i < passphrase.Length; i++)
        {
            // The step compares UTF-16 code units, so case pairs such as "aA" are not counted as
            // neighbours.
            var step = passphrase[i] - passphrase[i - 1];
            if (Math.Abs(step) <= 1)
                predictable++;
        }

        // Each predictable character takes back 90% of its share, so "aaaa" keeps 4.7 + 3 × 0.47,
        // about 6.1 bits.
        return predictable * bitsPerCharacter * 0.9;
    }
}
