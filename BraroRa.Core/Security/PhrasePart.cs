namespace BraroRa.Core.Security;

/// <summary>The word lists a generated passphrase draws from.</summary>
public enum PhrasePart
{
    Noun,
    Adjective,
    Verb,
    Adverb,
}
