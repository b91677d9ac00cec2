/*
 * Checks that the passphrase generator snaps the requested length and reports matching bits, and
 * that the strength estimator marks generated phrases as exact and typed ones as estimates.
 */
using BraroRa.Core.Security;

namespace BraroRa.Core.Tests;

public class PassphraseTests
{
    [Fact]
    public void Generated_phrase_has_the_snapped_length_and_its_bits()
    {
        var phrase = PassphraseGenerator.Generate(9);

        // 9 snaps down to 8 content words: two short clauses of six tokens, joined by a connective.
        Assert.Equal(8, phrase.ContentWords);
        Assert.Equal(PassphraseGenerator.BitsFor(8), phrase.Bits);
        // Thirteen tokens: six for each clause plus the connective.
        Assert.Equal(6 + 1 + 6, phrase.Text.Split(' ').Length);
        Assert.True(PassphraseStrengthEstimator.OfGenerated(phrase.Bits).IsExact);
    }

    [Fact]
    public void Typed_passphrase_scores_classes_and_loses_bits_for_runs()
    {
        // An empty passphrase scores zero bits.
        Assert.Equal(0, PassphraseStrengthEstimator.OfTyped("").Bits);
        var varied = PassphraseStrengthEstimator.OfTyped("Tq7#vLp2");
        var run = PassphraseStrengthEstimator.OfTyped("aaaaaaaa");
        Assert.False(varied.IsExact);
        // A run of one repeated character must score below a mixed-class string of the same
        // length.
        Assert.True(varied.Bits > run.Bits);
    }
}
