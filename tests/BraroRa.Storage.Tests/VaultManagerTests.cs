/*
 * Exercises VaultManager and the sessions it returns on real vault files in a per-test temp
 * folder. Helpers create a passphrase vault, build passphrase factors, and give a fixed
 * hardware-key enrollment with a secret callback that answers the same bytes for any credential.
 * Tamper edits the closed SQLite file directly to simulate outside damage. The tests write every
 * kind of record and reopen it, refuse bad files, wrong passphrases, another format version and
 * moved ciphertext, change passphrases and unlock modes, back up, and open from the spare header.
 */
using System.Security.Cryptography;
using BraroRa.Core.Domain;
using BraroRa.Core.Vault;
using Microsoft.Data.Sqlite;

namespace BraroRa.Storage.Tests;

/// <summary>Vault files made, opened and changed through <see cref="VaultManager"/>, as the App does.</summary>
public sealed class VaultManagerTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder, deleted with everything in it by Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("brarora-vault-").FullName;
    /// <summary>
    /// One manager serves every create, open and requirements read in a test.
    /// </summary>
    private readonly VaultManager _manager = new();

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string PathOf(string name) => Path.Combine(_folder, name);

    private static VaultFactors Phrase(string p) => VaultFactors.FromPassphrase(p.ToCharArray());

    /// <summary>
    /// Defaults to a.vault with passphrase "first", which most tests reopen with.
    /// </summary>
    private IVaultSession Create(string name = "a.vault", string passphrase = "first") =>
        _manager.CreateVault(PathOf(name), new VaultCreateOptions { Mode = UnlockMode.Passphrase, Passphrase = passphrase.ToCharArray() });

    /// <summary>A security key stand-in: the secret is only an input to key derivation here.</summary>
    private static readonly HardwareKeyEnrollment Key = new()
    {
        Credential = new HardwareKeyCredential { CredentialId = [1, 2], RelyingPartyId = "brarora", HmacSalt = [3], Label = "key" },
        Secret = new byte[32],
    };

    /// <summary>
    /// Returns a fresh 32-byte array equal in content to Key's secret, for any credential,
    /// including the spare key's.
    /// </summary>
    private static byte[] KeySecret(HardwareKeyCredential _) => new byte[32];

    /// <summary>Runs SQL on the closed vault file, as damage or tampering from outside would.</summary>
    private void Tamper(string name, string sql)
    {
        // Pooling=False closes the file on dispose, so no pooled connection holds it when the
        // vault is reopened or deleted.
        using var connection = new SqliteConnection($"Data Source={PathOf(name)};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    [Fact]
    public void CreatedVaultReopensWithEverythingWrittenInIt()
    {
        // The session is disposed at the end of this block, before the file's requirements are
        // read.
        using (var s = Create())
        {
            var c = s.Conversations.Create("Day one", "p", null);
            var m = s.Conversations.AddMessage(c.Id, MessageRole.User, "Dear diary", "thought");
            s.Conversations.SetSummary(c.Id, "sum");
            s.Personas.Create("Sage", "calm");
            s.Settings.Save(s.Settings.Get() with { IdleTimeoutMinutes = 9 });
            var memory = s.Memories.Add(MemoryKind.Manual, "likes tea", c.Id, shared: true);
            s.Memories.SaveVector(new StoredVector(memory.Id, "sig", [0.5f, 1f]));
            s.Artifacts.Add(ArtifactKind.Image, "cat", "mod", 2, 2, "image/png", [9, 8]);
            s.Entities.Observe(c.Id, "anna", "Anna", m.Id);
        }
        // Requirements are read from the file without unlocking it.
        Assert.Equal(new VaultUnlockRequirements(UnlockMode.Passphrase, true, false), _manager.ReadRequirements(PathOf("a.vault")));

        using var v = _manager.OpenVault(PathOf("a.vault"), Phrase("first"));
        var convo = Assert.Single(v.Conversations.GetAll());
        Assert.Equal(("Day one", "sum"), (convo.Title, v.Conversations.GetSummary(convo.Id)));
        var msg = Assert.Single(v.Conversations.GetMessages(convo.Id));
        Assert.Equal(("Dear diary", "thought"), (msg.Content, msg.Reasoning));
        Assert.Equal("calm", Assert.Single(v.Personas.GetAll()).Text);
        Assert.Equal(9, v.Settings.Get().IdleTimeoutMinutes);
        Assert.True(Assert.Single(v.Memories.GetAll()).Shared);
        // The vector comes back as its first chunk.
        Assert.Equal([0.5f, 1f], Assert.Single(v.Memories.GetVectors()).Chunks[0]);
        Assert.Equal([9, 8], v.Artifacts.GetBytes(Assert.Single(v.Artifacts.GetAll()).Id));
        Assert.Equal("Anna", Assert.Single(v.Entities.GetForConversation(convo.Id)).Display);
        // Verification of a freshly written vault finds no fault.
        Assert.True(v.VerifyIntegrity().IsIntact);

        // A reference to the entity store is kept across the lock, so the test can show it refuses
        // afterwards.
        var entities = v.Entities;
        v.Lock();
        // Calls made through stores held from before the lock throw with this exact message.
        Assert.Equal("The vault is locked.",
            Assert.Throws<InvalidOperationException>(() => entities.GetForConversation(convo.Id)).Message);
    }

    [Fact]
    public void CreatingOverAnExistingFileIsRefused()
    {
        File.WriteAllText(PathOf("a.vault"), "mine");
        Assert.Throws<IOException>(() => Create());
        // The refused create leaves the existing file's content untouched.
        Assert.Equal("mine", File.ReadAllText(PathOf("a.vault")));
    }

    [Fact]
    public void WrongPassphraseDoesNotOpen()
    {
        Create().Dispose();
        Assert.Throws<VaultAuthenticationException>(() => _manager.OpenVault(PathOf("a.vault"), Phrase("second")));
    }

    [Fact]
    public void MissingFileIsReported() =>
        Assert.Throws<VaultFileMissingException>(() => _manager.ReadRequirements(PathOf("gone.vault")));

    /// <summary>File modes do not bind root, which CI runs as; /proc refuses every write, whoever asks.</summary>
    [Fact]
    public void FileThatCannotBeWrittenIsRefused() =>
        Assert.Throws<VaultReadOnlyException>(() => _manager.OpenVault("/proc/version", Phrase("first")));

    [Fact]
    public void FileThatIsNoVaultIsUnreadable()
    {
        // A text file that is not a database must be reported as unreadable.
        File.WriteAllText(PathOf("note.txt"), "not a database");
        Assert.Throws<VaultUnreadableException>(() => _manager.ReadRequirements(PathOf("note.txt")));
    }

    [Fact]
    public void OtherFormatVersionAsksForAnUpgrade()
    {
        Create().Dispose();
        // Rewrites the stored format version from 3 to 2 in the header JSON.
        Tamper("a.vault", "UPDATE header SET json = replace(json, '\"FormatVersion\":3', '\"FormatVersion\":2');");
        Assert.Throws<VaultUpgradeException>(() => _manager.OpenVault(PathOf("a.vault"), Phrase("first")));
    }

    [Fact]
    public void ChangedPassphraseOpensTheSameData()
    {
        using (var s = Create())
        {
            s.Personas.Create("Sage", "calm");
            // Changes the passphrase from "first" to "second" inside the open session.
            s.ChangePassphrase("first".ToCharArray(), "second".ToCharArray());
        }
        // The old passphrase no longer opens the vault.
        Assert.Throws<VaultAuthenticationException>(() => _manager.OpenVault(PathOf("a.vault"), Phrase("first")));
        using var v = _manager.OpenVault(PathOf("a.vault"), Phrase("second"));
        // The reopened vault holds the same data, so only the key wrapping changed.
        Assert.Equal("Sage", Assert.Single(v.Personas.GetAll()).Name);
    }

    [Fact]
    public void PassphraseChangeThatLacksASecondKeyChangesNoSlot()
    {
        var second = new HardwareKeyEnrollment
        {
            Credential = new HardwareKeyCredential { CredentialId = [5, 6], RelyingPartyId = "brarora", HmacSalt = [7], Label = "spare" },
            Secret = new byte[32],
        };
        // Answers only for the first key's credential and refuses the spare key's.
        byte[] FirstKeyOnly(HardwareKeyCredential c) =>
            c.CredentialId.SequenceEqual(Key.Credential.CredentialId) ? new byte[32] : throw new VaultAuthenticationException();
        using (var s = Create())
        {
            // Adds the first key, so both the passphrase and a key are needed from here on.
            s.ChangeUnlockMode(new UnlockModeChange { Target = UnlockMode.PassphraseAndHardwareKey, NewHardwareKey = Key }, Phrase("first"));
            // Enrolls the spare key using the passphrase and the secret callback.
            s.EnrollHardwareKey(second, "first".ToCharArray(), KeySecret);
            // The passphrase change fails because the spare key cannot be answered.
            Assert.Throws<VaultAuthenticationException>(() =>
                s.ChangePassphrase("first".ToCharArray(), "second".ToCharArray(), FirstKeyOnly));
            // Removes the spare key, so the first key alone unlocks together with the passphrase.
            s.RemoveHardwareKey([5, 6]);
        }
        // The original passphrase still opens with the first key, which shows the failed change
        // rewrote no slot.
        _manager.OpenVault(PathOf("a.vault"), new VaultFactors { Passphrase = "first".ToCharArray(), HardwareSecret = KeySecret }).Dispose();
    }

    [Fact]
    public void KeyOnlyVaultOpensWithTheKeyAndKeepsItsLastKey()
    {
        using (var s = Create())
        {
            s.Personas.Create("Sage", "calm");
            s.ChangeUnlockMode(new UnlockModeChange { Target = UnlockMode.HardwareKey, NewHardwareKey = Key }, Phrase("first"));
            // The only enrolled key of a key-only vault cannot be removed.
            Assert.Throws<InvalidOperationException>(() => s.RemoveHardwareKey([1, 2]));
        }
        // Key-only mode reports no passphrase and a key.
        Assert.Equal(new VaultUnlockRequirements(UnlockMode.HardwareKey, false, true), _manager.ReadRequirements(PathOf("a.vault")));
        // The former passphrase is refused once the vault is key-only.
        Assert.Throws<VaultAuthenticationException>(() => _manager.OpenVault(PathOf("a.vault"), Phrase("first")));
        using var v = _manager.OpenVault(PathOf("a.vault"), new VaultFactors { HardwareSecret = KeySecret });
        Assert.Equal("Sage", Assert.Single(v.Personas.GetAll()).Name);
    }

    [Fact]
    public void BlobCopiedIntoAnotherRowRefusesToOpen()
    {
        using (var s = Create())
        {
            s.Personas.Create("Sage", "calm");
            s.Personas.Create("Jester", "loud");
        }
        // Copies persona 1's ciphertext into persona 2's row.
        Tamper("a.vault", "UPDATE personas SET data_enc = (SELECT data_enc FROM personas WHERE id = 1) WHERE id = 2;");
        // The vault still opens; the damage shows only when records are read.
        using var v = _manager.OpenVault(PathOf("a.vault"), Phrase("first"));
        Assert.ThrowsAny<CryptographicException>(() => v.Personas.GetAll());
        // Verification reports exactly one fault, of the Record kind.
        Assert.Equal(VaultFaultKind.Record, Assert.Single(v.VerifyIntegrity().Faults).Kind);
    }

    [Fact]
    public void BackupIsAVerifiedVaultOfItsOwn()
    {
        using (var s = Create())
        {
            s.Personas.Create("Sage", "calm");
            // The backup is verified as it is written and reports the file's size in bytes.
            var result = s.BackUpTo(PathOf("b.vault"));
            Assert.True(result.Verification.IsIntact);
            Assert.Equal(new FileInfo(PathOf("b.vault")).Length, result.Bytes);
        }
        // The backup opens on its own with the same passphrase as the source.
        using var v = _manager.OpenVault(PathOf("b.vault"), Phrase("first"));
        Assert.Equal("Sage", Assert.Single(v.Personas.GetAll()).Name);
    }

    [Fact]
    public void DamagedHeaderOpensFromTheSpareAndIsReported()
    {
        Create().Dispose();
        // Breaks the header row with id 1.
        Tamper("a.vault", "UPDATE header SET json = 'damaged' WHERE id = 1;");
        // Opening still succeeds from the spare header.
        using var v = _manager.OpenVault(PathOf("a.vault"), Phrase("first"));
        // Verification reports the damaged header as a single Header fault.
        Assert.Equal(VaultFaultKind.Header, Assert.Single(v.VerifyIntegrity().Faults).Kind);
    }
}
