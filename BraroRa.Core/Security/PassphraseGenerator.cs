using System.Reflection;
using System.Security.Cryptography;

namespace BraroRa.Core.Security;

/// <summary>
/// Generates passphrases as a short sentence, such as "the quiet night
/// slowly waits a curious river", instead of a few unrelated words.
///
/// Every word is picked with a cryptographic random number generator, so
/// there is no pattern or rule to learn. Strength is counted from the size of
/// the word list each word was drawn from, not from the letters in it.
/// </summary>
public static class PassphraseGenerator
{
    /// <summary>
    /// The lengths this offers, which are exactly the lengths that read as a
    /// whole sentence.
    /// </summary>
    public static readonly IReadOnlyList<int> SupportedLengths = [4, 6, 8, 10, 12];

    public const int DefaultContentWords = 10;

    private static readonly string[] Nouns = LoadWords("phrase-nouns.txt");
    private static readonly string[] Adjectives = LoadWords("phrase-adjectives.txt");
    private static readonly string[] Verbs = LoadWords("phrase-verbs.txt");
    private static readonly string[] Adverbs = LoadWords("phrase-adverbs.txt");

    // Joins two clauses into one sentence. These aren't content words and so
    // they don't count toward the length, but the strength score does count
    // the choice of each one.
    private static readonly string[] Connectives =
        ["and", "while", "until", "before", "because", "so", "then", "although"];

    /// <summary>
    /// The and A stand for fixed article slots; every other token draws from a word list, and
    /// anything not named in the switches below is treated as an adverb.
    /// </summary>
    private enum Token { The, A, Adjective, Noun, Verb, Adverb }

    // Two shapes a clause can take, so "12 words" and "4 words" aren't the
    // same sentence stretched or shrunk. The short one leaves out the adverb
    // and the second adjective; either one reads on its own.
    private static readonly Token[] FullClause =
        [Token.The, Token.Adjective, Token.Noun, Token.Adverb, Token.Verb, Token.A, Token.Adjective, Token.Noun];

    private static readonly Token[] ShortClause =
        [Token.The, Token.Adjective, Token.Noun, Token.Verb, Token.A, Token.Noun];

    /// <summary>
    /// Keys must match SupportedLengths exactly, because Generate and BitsFor index this after
    /// snapping to the nearest supported length. Counts leave out articles: FullClause has 6
    /// content words, ShortClause 4, so 10 is 6 + 4.
    /// </summary>
    private static readonly Dictionary<int, Token[][]> Shapes = new()
    {
        [4]  = [ShortClause],
        [6]  = [FullClause],
        [8]  = [ShortClause, ShortClause],
        [10] = [FullClause, ShortClause],
        [12] = [FullClause, FullClause],
    };

    /// <summary>
    /// Every word of a part of speech. The list is the same one that picks the
    /// words here, so what is shown and what was generated can't disagree.
    /// </summary>
    public static IReadOnlyList<string> Bank(PhrasePart part)
    {
        return BankOf(part);
    }

    /// <summary>
    /// The supported length closest to what the caller asked for, so a caller
    /// that passes an odd or otherwise unsupported number still gets a
    /// sentence rather than a fragment.
    /// </summary>
    public static int NearestSupported(int contentWords)
    {
        // On a tie the earlier, shorter length wins, because only a strictly smaller distance
        // replaces it: 5 gives 4, 7 gives 6, and anything above 12 gives 12.
        var nearest = SupportedLengths[0];
        foreach (var length in SupportedLengths)
            if (Math.Abs(length - contentWords) < Math.Abs(nearest - contentWords))
                nearest = length;
        return nearest;
    }

    public static GeneratedPhrase Generate(int contentWords = DefaultContentWords)
    {
        var nearest = NearestSupported(contentWords);
        var clauses = Shapes[nearest];

        var words = new List<string>();

        for (var c = 0; c < clauses.Length; c++)
        {
            // No connective goes at the start; there's nothing before it.
            if (c > 0)
                words.Add(Pick(Connectives));

            foreach (var token in clauses[c])
            {
                // Articles are written in lower case here so that FixIndefiniteArticles can match
                // "a" exactly.
                words.Add(token switch
                {
                    Token.The => "the",
                    Token.A => "a",
                    Token.Adjective => Pick(Adjectives),
                    Token.Noun => Pick(Nouns),
                    Token.Verb => Pick(Verbs),
                    _ => Pick(Adverbs),
                });
            }
        }

        // This has to run after every word is chosen, because it looks at the word that follows
        // each "a", even when the two came from different slots.
        FixIndefiniteArticles(words);

        // ContentWords reports the snapped length, not the one requested, so callers see the
        // length that was actually built.
        return new GeneratedPhrase(
            Text: string.Join(' ', words),
            Bits: BitsFor(nearest),
            ContentWords: nearest);
    }

    /// <summary>
    /// What a sentence with this many content words counts for in strength:
    /// the bits of every connective and every content word drawn.
    /// </summary>
    public static double BitsFor(int contentWords)
    {
        // Snapping here keeps the score matched to the shape that Generate builds for the same
        // request.
        var clauses = Shapes[NearestSupported(contentWords)];

        // One pool per slot by part of speech. The articles are fixed by the
        // shape of the clause and add nothing.
        var bits = (clauses.Length - 1) * Math.Log2(Connectives.Length);

        // Each content slot adds log2 of its list size. With lists of 1024 words, for example,
        // each slot adds 10 bits, so 12 content words plus one connective (3 bits from 8) comes to
        // 123 bits.
        foreach (var clause in clauses)
            foreach (var token in clause)
                bits += token switch
                {
                    Token.The or Token.A => 0.0,
                    Token.Adjective => Math.Log2(Adjectives.Length),
                    Token.Noun => Math.Log2(Nouns.Length),
                    Token.Verb => Math.Log2(Verbs.Length),
                    _ => Math.Log2(Adverbs.Length),
                };

        return bits;
    }

    /// <summary>
    /// What a single word drawn from one part of speech counts for in
    /// strength. Kept separate from <see cref="BitsFor"/>, which counts the
    /// whole sentence at once and folds the connectives in.
    /// </summary>
    public static double BitsPerWord(PhrasePart part)
        => Math.Log2(BankOf(part).Length);

    private static string[] BankOf(PhrasePart part) => part switch
    {
        PhrasePart.Noun => Nouns,
        PhrasePart.Adjective => Adjectives,
        PhrasePart.Verb => Verbs,
        _ => Adverbs,
    };

    /// <summary>
    /// GetInt32 draws uniformly from 0 up to but not including the length, so every word in a list
    /// is equally likely. An empty list makes it throw.
    /// </summary>
    private static string Pick(string[] bank)
        => bank[RandomNumberGenerator.GetInt32(bank.Length)];

    /// <summary>
    /// Turns "a" into "an" when the word that follows starts with a vowel.
    /// </summary>
    private static void FixIndefiniteArticles(List<string> words)
    {
        // This only checks the first letter for a vowel, so a word starting with a capital vowel
        // or a vowel sound, such as "hour", keeps "a".
        for (var i = 0; i < words.Count - 1; i++)
            if (words[i] == "a" && "aeiou".Contains(words[i + 1][0]))
                words[i] = "an";
    }

    private static string[] LoadWords(string resourceSuffix)
    {
        var assembly = typeof(PassphraseGenerator).Assembly;
        // Single throws if no resource, or more than one, ends with this suffix, so each suffix
        // has to match exactly one embedded file.
        var resourceName = assembly.GetManifestResourceNames()
            .Single(n => n.EndsWith(resourceSuffix, StringComparison.Ordinal));

        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"The word bank {resourceSuffix} is missing from the build.");
        using var reader = new StreamReader(stream);

        var words = new List<string>();
        while (reader.ReadLine() is { } line)
        {
            // Blank lines are skipped, so they don't take up entries that would be counted as
            // words toward the strength.
            var word = line.Trim();
            if (word.Length > 0)
                words.Add(word);
        }

        return [.. words];
    }
}
