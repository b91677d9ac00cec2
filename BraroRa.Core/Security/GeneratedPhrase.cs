namespace BraroRa.Core.Security;

/// <summary>
/// A generated passphrase: its text, its entropy in bits, and how many content words it holds.
/// </summary>
public readonly record struct GeneratedPhrase(string Text, double Bits, int ContentWords);
