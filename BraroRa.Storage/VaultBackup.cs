using BraroRa.Core.Vault;
using BraroRa.Security;
using Microsoft.Data.Sqlite;

namespace BraroRa.Storage;

/// <summary>
/// Copies an open vault to another file with SQLite's backup, then opens the copy from disk and checks it
/// with <see cref="VaultIntegrity"/>. The copy keeps the same header, so it opens with the same factors.
/// A damaged vault is still copied; the result's Verification then names the damage.
/// </summary>
internal static class VaultBackup
{
    public static VaultBackupResult Create(SqliteConnection connection, SecureKey dek, string destinationPath,
        bool overwrite, CancellationToken cancellation)
    {
        if (File.Exists(destinationPath))
        {
            if (!overwrite)
                throw new IOException("A file already exists at that location.");
            File.Delete(destinationPath);
        }

        using (var copy = VaultManager.Connect(destinationPath, SqliteOpenMode.ReadWriteCreate))
            connection.BackupDatabase(copy);

        using var written = VaultManager.Connect(destinationPath, SqliteOpenMode.ReadOnly);
        return new VaultBackupResult(destinationPath, new FileInfo(destinationPath).Length,
            VaultIntegrity.Verify(written, dek, cancellation));
    }
}
