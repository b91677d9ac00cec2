namespace BraroRa.Core.Security;

/// <summary>
/// How good a passphrase is, as a number you can tell a person.
///
/// The unit is bits of entropy: every extra bit doubles the number of guesses an attacker has to
/// make.
///
/// <see cref="IsExact"/> says whether the figure is exact or an estimate, and
/// <see cref="Display"/> words it accordingly.
/// </summary>
public readonly record struct PassphraseStrength(double Bits, bool IsExact)
{
    /// <summary>How far along the meter should be, from 0 to 1, reaching 1 at 80 bits.</summary>
    public double Fraction => Math.Clamp(Bits / 80, 0, 1);

    /// <summary>
    /// Bits of zero or less give no label; each bound is exclusive, so 44.9 is Weak and 45 is Fair.
    /// </summary>
    public string Label => Bits switch
    {
        <= 0 => "",
        < 30 => "Very weak",
        < 45 => "Weak",
        < 60 => "Fair",
        < 75 => "Strong",
        _ => "Very strong"
    };

    /// <summary>
    /// Bits are rounded to a whole number here, so 59.6 shows as 60 while the label still says
    /// Fair.
    /// </summary>
    public string Display => Bits <= 0
        ? ""
        : IsExact
            ? $"{Label} — exactly {Bits:0} bits of entropy"
            : $"{Label} — roughly {Bits:0} bits, and this is a deliberate under-estimate";
}
