using System.IO;
using Microsoft.Data.Sqlite;
using BraroRa.Core.Repositories;
using BraroRa.Core.Vault;
using BraroRa.Security;

namespace BraroRa.Storage;

/// <summary>
/// An open, unlocked vault. Holds the connection and the data-encryption key, and exposes the
/// typed repositories. Locking disposes the key and the connection; nothing is readable after.
/// </summary>
internal sealed class VaultSession : IVaultSession
{
    private readonly SqliteConnection _connection;
    private readonly SecureKey _dek;
    private VaultHeader _header;
    private readonly ConversationRepository _conversations;
    private readonly PersonaRepository _personas;
    private readonly SettingsRepository _settings;
    private readonly MemoryRepository _memories;
    private readonly ArtifactRepository _artifacts;
    private readonly EntityRepository _entities;
    private bool _locked;

    internal VaultSession(string filePath, SqliteConnection connection, VaultHeader header,
        SecureKey dek)
    {
        FilePath = filePath;
        _connection = connection;
        _header = header;
        _dek = dek;
        // Each repository gets a closure over _locked rather than a copy of its value, so a
        // repository handed out earlier still sees the vault lock.
        _conversations = new ConversationRepository(connection, dek, () => _locked);
        _personas = new PersonaRepository(connection, dek, () => _locked);
        _settings = new SettingsRepository(connection, dek, () => _locked);
        _memories = new MemoryRepository(connection, dek, () => _locked);
        _artifacts = new ArtifactRepository(connection, dek, () => _locked);
        _entities = new EntityRepository(connection, dek, () => _locked);
    }

    public string FilePath { get; }

    public bool IsLocked => _locked;

    public IConversationRepository Conversations => Unlocked(_conversations);

    public IPersonaRepository Personas => Unlocked(_personas);

    public ISettingsRepository Settings => Unlocked(_settings);

    public IMemoryRepository Memories => Unlocked(_memories);

    public IArtifactRepository Artifacts => Unlocked(_artifacts);

    public IEntityRepository Entities => Unlocked(_entities);

    /// <summary>
    /// Hands out a repository only while the vault is unlocked; once Lock has run, every repository
    /// property throws.
    /// </summary>
    private T Unlocked<T>(T repo)
    {
        if (_locked) throw new InvalidOperationException("The vault is locked.");
        return repo;
    }

    /// <summary>
    /// This is built fresh from the current header on every read, so it reflects changes to the
    /// mode or the slots at once.
    /// </summary>
    public VaultUnlockRequirements UnlockRequirements =>
        new(_header.Mode,
            _header.Slots.Any(s => s.UsesPassphrase),
            _header.Slots.Any(s => s.UsesHardwareKey));

    /// <summary>
    /// The list is built anew on each read; credentials that own more than one slot appear once for
    /// each slot.
    /// </summary>
    public IReadOnlyList<HardwareKeyCredential> HardwareKeys =>
        _header.Slots
            .Where(s => s.Hardware is not null)
            .Select(s => s.Hardware!)
            .ToList();

    /// <summary>
    /// Changes what the vault opens with. The data is never touched — only the wrappings of the
    /// data key are replaced — so this is quick no matter how large the vault is. On a vault with
    /// a security key, <paramref name="current"/> must supply <c>HardwareSecret</c>, and every
    /// enrolled key has to present itself: that is what makes this an explicit, re-authenticated
    /// act rather than a silent downgrade.
    /// </summary>
    public void ChangeUnlockMode(UnlockModeChange change, VaultFactors current)
    {
        if (_locked) throw new InvalidOperationException("The vault is locked.");
        change.Validate();
        // Checked against the header in force now, before anything is rebuilt, so a caller without
        // the current factors gets an authentication error and no change.
        RequireCurrentFactors(current);

        // Every target that involves a hardware key has to carry over the enrolled keys as well as
        // any new one, because the old slots are thrown away and rebuilt from scratch.
        var enrolls = change.Target is UnlockMode.HardwareKey or UnlockMode.PassphraseAndHardwareKey;
        var keepsPassphrase = change.Target is UnlockMode.Passphrase or UnlockMode.PassphraseAndHardwareKey
            || change.KeepPassphraseAsBackup;

        // A new passphrase takes precedence; otherwise the current one is carried over, so moving
        // to a key-only mode with a backup passphrase can keep the one in use.
        var passphrase = change.NewPassphrase ?? current.Passphrase;
        if (keepsPassphrase && passphrase is null)
            throw new ArgumentException(
                "Opening this vault with a passphrase needs one to set — this vault has none today.",
                nameof(change));

        var resolved = new List<HardwareKeyEnrollment>();
        try
        {
            var keys = enrolls ? CarryOverKeys(change, current, resolved)
                               : new List<HardwareKeyEnrollment>();

            var slots = new List<KeySlot>();
            switch (change.Target)
            {
                case UnlockMode.Passphrase:
                    slots.Add(VaultCryptography.CreatePassphraseSlot(
                        passphrase!, _dek.Bytes, Argon2Parameters.Default));
                    break;
                case UnlockMode.HardwareKey:
                    foreach (var key in keys)
                        slots.Add(VaultCryptography.CreateHardwareKeySlot(key, _dek.Bytes));
                    if (change.KeepPassphraseAsBackup)
                        slots.Add(VaultCryptography.CreatePassphraseSlot(
                            passphrase!, _dek.Bytes, Argon2Parameters.Default));
                    break;
                case UnlockMode.PassphraseAndHardwareKey:
                    foreach (var key in keys)
                        slots.Add(VaultCryptography.CreateCombinedSlot(
                            passphrase!, key, _dek.Bytes, Argon2Parameters.Default));
                    break;
            }

            var candidate = new VaultHeader
            {
                FormatVersion = _header.FormatVersion,
                CipherAlgorithm = _header.CipherAlgorithm,
                Mode = change.Target,
                Slots = slots,
            };

            // Each slot of the candidate is unwrapped and compared to the live data key before
            // _header is replaced or anything is written, so a candidate that fails leaves the old
            // header in force on disk and in memory.
            RequireHeaderOpensThisVault(candidate, keepsPassphrase ? passphrase : null, keys);

            _header = candidate;
            PersistHeader(_connection, _header);
        }
        finally
        {
            // Only secrets this session obtained through the resolver are zeroed; a key supplied
            // as NewHardwareKey is not added to resolved, so its secret is left as the caller
            // passed it.
            foreach (var key in resolved)
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(key.Secret);
        }
    }

    private List<HardwareKeyEnrollment> CarryOverKeys(UnlockModeChange change, VaultFactors current,
        List<HardwareKeyEnrollment> resolved)
    {
        var keys = new List<HardwareKeyEnrollment>();
        foreach (var credential in HardwareKeys)
        {
            // Checked inside the loop so a vault with no enrolled keys needs no resolver at all;
            // it only becomes required once there is a key to carry over.
            if (current.HardwareSecret is null)
                throw new ArgumentException(
                    "This vault's security keys have to be present to stay enrolled through a " +
                    "change like this.", nameof(current));
            var enrollment = new HardwareKeyEnrollment
            {
                Credential = credential,
                Secret = current.HardwareSecret(credential),
            };
            resolved.Add(enrollment);
            keys.Add(enrollment);
        }

        if (change.NewHardwareKey is { } added)
        {
            if (IsEnrolled(added.Credential.CredentialId))
                throw new InvalidOperationException(
                    "That hardware key is already enrolled in this vault.");
            keys.Add(added);
        }

        // Reached when the vault has no keys and the change brings none, which would otherwise
        // build a key mode with zero slots.
        if (keys.Count == 0)
            throw new ArgumentException(
                "Opening this vault with a security key needs a key to enroll — this vault has " +
                "none.", nameof(change));

        return keys;
    }

    /// <summary>
    /// Proves the replacement header actually opens THIS vault — to its own data key — before it
    /// is written.
    ///
    /// This guards the format, not the caller: it runs the real unwrap over the real serialized
    /// bytes, so a wrapping, a mode, or a byte-layout bug fails here, while the old header is
    /// still in effect, rather than in a file someone cannot open again.
    /// </summary>
    private void RequireHeaderOpensThisVault(VaultHeader candidate, char[]? passphrase,
        IReadOnlyList<HardwareKeyEnrollment> keys)
    {
        if (candidate.Slots.Count == 0)
            throw new InvalidOperationException(
                "That would leave no way to open this vault, so nothing was changed.");

        // Round trip through the real serializer: the header is about to be rewritten from this
        // object, so proving it from the object alone would miss a bug in the byte layout.
        var proposed = VaultHeaderSerializer.Deserialize(
            VaultHeaderSerializer.Serialize(candidate));

        // Keyed by the hex form of the credential id because byte arrays compare by reference as
        // dictionary keys; two enrollments with the same id would throw here.
        var secrets = keys.ToDictionary(k => Convert.ToHexString(k.Credential.CredentialId),
            k => k.Secret);
        var factors = new VaultFactors
        {
            // Each slot is tested on its own, so offering both factors is safe — and the
            // candidate may contain a passphrase slot and a combined slot together.
            Passphrase = passphrase,
            HardwareSecret = credential =>
            {
                if (!secrets.TryGetValue(Convert.ToHexString(credential.CredentialId), out var s))
                    throw new VaultAuthenticationException();
                return s;
            },
        };

        // Each slot is tried alone in a single-slot header, so one slot that fails cannot be
        // hidden by another that works.
        foreach (var slot in proposed.Slots)
        {
            var single = new VaultHeader
            {
                FormatVersion = proposed.FormatVersion,
                CipherAlgorithm = proposed.CipherAlgorithm,
                Mode = proposed.Mode,
                Slots = [slot],
            };
            // A null result and a data key that differs are both treated as failure; the
            // comparison runs in fixed time over the key bytes.
            using var unwrapped = VaultCryptography.TryUnwrapDek(single, factors);
            if (unwrapped is null ||
                !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    unwrapped.Bytes, _dek.Bytes))
            {
                throw new InvalidOperationException(
                    "The new way of opening this vault could not be proved to work, so nothing " +
                    "was changed.");
            }
        }
    }

    private static VaultHeader WithMode(VaultHeader header, UnlockMode mode) => new()
    {
        FormatVersion = header.FormatVersion,
        CipherAlgorithm = header.CipherAlgorithm,
        Mode = mode,
        Slots = header.Slots,
    };

    /// <summary>
    /// Enrolls another security key. On a vault that also uses a passphrase, the new key's
    /// secret must be bound to the passphrase — so the passphrase has to be supplied, and an
    /// already-enrolled key has to confirm it first, so that the change is made by someone who
    /// actually has a way in.
    /// </summary>
    /// <param name="existingHardwareKey">
    /// Needed only on a passphrase-and-key vault, where it proves the currently enrolled key
    /// works before a new key is bound to it.
    /// </param>
    public void EnrollHardwareKey(HardwareKeyEnrollment enrollment,
        char[]? passphrase = null, HardwareSecretResolver? existingHardwareKey = null)
    {
        if (_locked) throw new InvalidOperationException("The vault is locked.");
        // A passphrase-only vault is refused, because a lone key slot added here would quietly
        // turn it into one that opens with the key alone.
        if (_header.Mode == UnlockMode.Passphrase)
            throw new InvalidOperationException(
                "This vault opens with a passphrase alone, so there is nothing for a key to be " +
                "added to. Change how it opens first, and the key becomes one of its ways in.");

        if (IsEnrolled(enrollment.Credential.CredentialId))
            throw new InvalidOperationException("That hardware key is already enrolled in this vault.");

        KeySlot slot;
        // In the combined mode the new slot wraps the data key under the passphrase and the new
        // key together, so both the passphrase and an enrolled key are checked first.
        if (_header.Mode == UnlockMode.PassphraseAndHardwareKey)
        {
            if (passphrase is null)
                throw new ArgumentException(
                    "This vault's keys are bound to its passphrase, so the passphrase is required.",
                    nameof(passphrase));
            if (existingHardwareKey is null)
                throw new ArgumentException(
                    "An already-enrolled key must confirm the passphrase before a new key is " +
                    "bound to it.", nameof(existingHardwareKey));

            RequireCurrentFactors(new VaultFactors
            {
                Passphrase = passphrase,
                HardwareSecret = existingHardwareKey,
            });

            slot = VaultCryptography.CreateCombinedSlot(passphrase, enrollment,
                _dek.Bytes, Argon2Parameters.Default);
        }
        else
        {
            slot = VaultCryptography.CreateHardwareKeySlot(enrollment, _dek.Bytes);
        }

        // Slots are added to the live header in place; the header object is not rebuilt the way
        // ChangeUnlockMode rebuilds it.
        _header.Slots.Add(slot);
        PersistHeader(_connection, _header);
    }

    private bool IsEnrolled(byte[] credentialId) =>
        _header.Slots.Any(s => s.Hardware is not null &&
                               s.Hardware.CredentialId.SequenceEqual(credentialId));

    /// <summary>
    /// Removes an enrolled key — after losing one, or to retire one. Refuses to
    /// remove the last way of opening the vault, since that would be a self-inflicted
    /// permanent loss.
    /// </summary>
    public void RemoveHardwareKey(byte[] credentialId)
    {
        if (_locked) throw new InvalidOperationException("The vault is locked.");

        // One credential can own several slots, and all of them are removed together.
        var removed = _header.Slots
            .Where(s => s.Hardware is not null &&
                        s.Hardware.CredentialId.SequenceEqual(credentialId))
            .ToList();
        if (removed.Count == 0)
            throw new InvalidOperationException("That hardware key is not enrolled in this vault.");

        // If every slot belongs to this key, removing them would leave the header with nothing
        // that opens the vault.
        if (removed.Count == _header.Slots.Count)
            throw new InvalidOperationException(
                "That is the only way left to open this vault. Removing it would destroy the " +
                "vault permanently — enroll another key first.");

        foreach (var slot in removed) _header.Slots.Remove(slot);

        // Once no hardware key is left, only passphrase slots remain, so the mode is set to
        // say what is actually there.
        if (_header.Mode != UnlockMode.Passphrase &&
            !_header.Slots.Any(s => s.UsesHardwareKey))
        {
            _header = WithMode(_header, UnlockMode.Passphrase);
        }

        PersistHeader(_connection, _header);
    }

    /// <summary>
    /// Changes the passphrase. Only the wrappings that use the passphrase are replaced; on a
    /// vault that opens with a passphrase AND a hardware key, the key has to be present too.
    /// </summary>
    public void ChangePassphrase(char[] currentPassphrase, char[] newPassphrase,
        HardwareSecretResolver? hardwareSecret = null)
    {
        if (_locked) throw new InvalidOperationException("The vault is locked.");
        if (!_header.Slots.Any(s => s.UsesPassphrase))
            throw new InvalidOperationException("This vault has no passphrase to change.");
        // Combined slots cannot be rewrapped without each slot's hardware secret, so the resolver
        // is required up front instead of failing partway through the loop.
        if (_header.Mode == UnlockMode.PassphraseAndHardwareKey && hardwareSecret is null)
            throw new InvalidOperationException(
                "This vault unlocks with a passphrase AND a hardware key, so changing the " +
                "passphrase needs the key.");

        var current = new VaultFactors { Passphrase = currentPassphrase, HardwareSecret = hardwareSecret };
        RequireCurrentFactors(current);

        // The slots are rewrapped into a copy, so a key that fails partway leaves the live header
        // as it was.
        var slots = new List<KeySlot>(_header.Slots);
        for (var i = 0; i < slots.Count; i++)
        {
            var slot = slots[i];
            if (!slot.UsesPassphrase) continue;
            // Passphrase-only slots are created fresh; combined slots are rewrapped with their own
            // key secret so the key stays enrolled. Slots that use only a key are left as they
            // are.
            slots[i] = slot.Type == KeySlot.TypePassphrase
                ? VaultCryptography.CreatePassphraseSlot(newPassphrase, _dek.Bytes, Argon2Parameters.Default)
                : RewrapCombinedSlot(slot, newPassphrase, hardwareSecret!);
        }
        _header.Slots.Clear();
        _header.Slots.AddRange(slots);
        PersistHeader(_connection, _header);
    }

    /// <summary>
    /// Re-wraps a passphrase+hardware-key slot under a new passphrase, using the slot's own
    /// hardware secret — so re-enrolling the key isn't needed.
    /// </summary>
    private KeySlot RewrapCombinedSlot(KeySlot slot, char[] newPassphrase,
        HardwareSecretResolver hardwareSecret)
    {
        // The resolver supplies a buffer that this method owns, and it is zeroed whether or not
        // the wrap succeeds.
        var secret = hardwareSecret(slot.Hardware!);
        try
        {
            var enrollment = new HardwareKeyEnrollment
            {
                Credential = slot.Hardware!,
                Secret = secret,
            };
            return VaultCryptography.CreateCombinedSlot(newPassphrase, enrollment, _dek.Bytes,
                Argon2Parameters.Default);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(secret);
        }
    }

    private void RequireCurrentFactors(VaultFactors factors)
    {
        // This unwraps against the whole header with the factors given and compares the result to
        // the live key, so it rejects factors that open nothing as well as factors that open some
        // other key.
        using var check = VaultCryptography.UnwrapDek(_header, factors);
        if (!check.Bytes.SequenceEqual(_dek.Bytes))
            throw new VaultAuthenticationException();
    }

    /// <summary>
    /// Checks the vault file's structural integrity against the open vault's data key — see
    /// <see cref="VaultIntegrity.Verify"/> for what is, and is not, proven.
    /// </summary>
    public VaultIntegrityReport VerifyIntegrity(CancellationToken cancellation = default)
    {
        if (_locked) throw new InvalidOperationException("The vault is locked.");
        return VaultIntegrity.Verify(_connection, _dek, cancellation);
    }

    /// <summary>
    /// Backs this vault up to a new file — see <see cref="VaultBackup"/> for what is, and is
    /// not, promised. The destination may not be the vault's own file.
    /// </summary>
    public VaultBackupResult BackUpTo(string destinationPath, bool overwrite = false,
        CancellationToken cancellation = default)
    {
        if (_locked) throw new InvalidOperationException("The vault is locked.");
        // Comparing full paths means a relative path or a differently cased path still matches the
        // open file.
        if (PathsMatch(destinationPath, FilePath))
            throw new IOException("A vault cannot be backed up over itself.");
        return VaultBackup.Create(_connection, _dek, destinationPath, overwrite, cancellation);
    }

    /// <summary>
    /// Whether two paths name the same file, comparing case-insensitively everywhere but on
    /// Linux, where "Vault" and "vault" are different files. Each path is reduced to its full
    /// form before comparing.
    /// </summary>
    private static bool PathsMatch(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
            OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);

    public void Lock()
    {
        // Locking twice does nothing, so Dispose after Lock never disposes the key or the
        // connection a second time.
        if (_locked) return;
        // The flag is set before anything is disposed, so the repositories, which read it through
        // their closures, refuse work from this point on.
        _locked = true;
        _dek.Dispose();
        _connection.Dispose();
    }

    public void Dispose() => Lock();

    internal static void PersistHeader(SqliteConnection connection, VaultHeader header)
    {
        VaultHeaderStore.Write(connection, header);
    }
}
