/*
 * Keeps one sealed VaultSettings in the settings table. Reading falls back to defaults when none
 * is stored, and saving rewrites the first row, or inserts one if there is none.
 */
using BraroRa.Core.Repositories;
using BraroRa.Core.Settings;
using BraroRa.Security;
using Microsoft.Data.Sqlite;

namespace BraroRa.Storage;

/// <summary>The vault's one <see cref="VaultSettings"/>, sealed in a single row.</summary>
internal sealed class SettingsRepository(SqliteConnection connection, SecureKey dek, Func<bool> isLocked)
    : SealedRepository(connection, dek, isLocked), ISettingsRepository
{
    private const string Settings = "settings";

    /// <summary>
    /// When nothing has been saved yet, a fresh VaultSettings is returned without storing it.
    /// </summary>
    public VaultSettings Get() => Load<VaultSettings>(Settings).FirstOrDefault() ?? new VaultSettings();

    public void Save(VaultSettings settings)
    {
        // Only the row with the lowest id is used, which matches the first row Get reads.
        using var find = Command("SELECT id FROM settings ORDER BY id LIMIT 1;");
        // The SQLite provider returns integer ids as long; with no rows the scalar is null, so a
        // new row is inserted.
        if (find.ExecuteScalar() is long id)
            Update(Settings, id, settings);
        else
            Insert(Settings, _ => settings);
    }
}
