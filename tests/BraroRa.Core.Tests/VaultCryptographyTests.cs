/*
 * Checks vault key wrapping with no file involved. For each unlock mode, CreateVault gives a
 * header and a data key, and UnwrapDek must return the same key bytes for the right factors and
 * throw VaultAuthenticationException for wrong or missing ones. The archive test checks that
 * sealing tells a wrong passphrase from a damaged file by the exception type it throws.
 */
using BraroRa.Core.Vault;
using BraroRa.Security;

namespace BraroRa.Core.Tests;

public class VaultCryptographyTests
{
    /// <summary>
    /// One fixed 32-byte secret shared by every enrollment Key() builds, so key-only and combined
    /// vaults unwrap with the same value.
    /// </summary>
    private static readonly byte[] KeySecret = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

    private static HardwareKeyEnrollment Key() => new()
    {
        Credential = new HardwareKeyCredential { CredentialId = [1, 2, 3], RelyingPartyId = "test", HmacSalt = new byte[32] },
        Secret = KeySecret,
    };

    /// <summary>
    /// Copies the unwrapped key into an array so Assert.Equal compares contents.
    /// </summary>
    private static byte[] DekOf(VaultHeader header, VaultFactors factors) =>
        VaultCryptography.UnwrapDek(header, factors).Bytes.ToArray();

    [Fact]
    public void Each_unlock_mode_opens_with_its_factors_and_refuses_wrong_ones()
    {
        var right = "correct horse".ToCharArray();
        VaultFactors Pass(string p) => VaultFactors.FromPassphrase(p.ToCharArray());
        // The secret callback ignores the credential it is asked about and always answers with the
        // given bytes.
        VaultFactors KeyOnly(byte[] secret) => new() { HardwareSecret = _ => secret };
        VaultFactors Both(string p, byte[] secret) => new() { Passphrase = p.ToCharArray(), HardwareSecret = _ => secret };
        var wrongSecret = new byte[32];

        var (passHeader, passDek) = VaultCryptography.CreateVault(new VaultCreateOptions { Mode = UnlockMode.Passphrase, Passphrase = right });
        Assert.Equal(passDek.Bytes.ToArray(), DekOf(passHeader, Pass("correct horse")));
        Assert.Throws<VaultAuthenticationException>(() => DekOf(passHeader, Pass("wrong")));

        var (keyHeader, keyDek) = VaultCryptography.CreateVault(new VaultCreateOptions { Mode = UnlockMode.HardwareKey, HardwareKey = Key() });
        Assert.Equal(keyDek.Bytes.ToArray(), DekOf(keyHeader, KeyOnly(KeySecret)));
        Assert.Throws<VaultAuthenticationException>(() => DekOf(keyHeader, KeyOnly(wrongSecret)));

        var (bothHeader, bothDek) = VaultCryptography.CreateVault(new VaultCreateOptions
            { Mode = UnlockMode.PassphraseAndHardwareKey, Passphrase = right, HardwareKey = Key() });
        Assert.Equal(bothDek.Bytes.ToArray(), DekOf(bothHeader, Both("correct horse", KeySecret)));
        // The combined mode refuses the right passphrase alone; both factors are required.
        Assert.Throws<VaultAuthenticationException>(() => DekOf(bothHeader, Pass("correct horse")));
        Assert.Throws<VaultAuthenticationException>(() => DekOf(bothHeader, Both("wrong", KeySecret)));
    }

    [Fact]
    public void Portable_archive_tells_a_wrong_passphrase_from_a_damaged_file()
    {
        var sealedFile = PortableArchiveCrypto.Seal("payload"u8, "archive pass".ToCharArray());
        Assert.Equal("payload"u8.ToArray(), PortableArchiveCrypto.Open(sealedFile, "archive pass".ToCharArray()));

        Assert.Throws<VaultAuthenticationException>(() => PortableArchiveCrypto.Open(sealedFile, "other".ToCharArray()));
        var damaged = sealedFile.ToArray();
        // Flipping every bit of the last byte must report damage with InvalidDataException, not as
        // a wrong passphrase.
        damaged[^1] ^= 0xFF;
        Assert.Throws<InvalidDataException>(() => PortableArchiveCrypto.Open(damaged, "archive pass".ToCharArray()));
    }
}
