using BraroRa.Core.Vault;
using BraroRa.Security;
using Microsoft.Data.Sqlite;

namespace BraroRa.Storage;

/// <summary>Creates vault files and opens them; an open vault is a <see cref="VaultSession"/>.</summary>
public sealed class VaultManager : IVaultManager
{
    /// <summary>
    /// Writes a new vault file with its schema and header, and returns it open. Refuses a place that cannot
    /// be written, and any file already at the path (an <see cref="IOException"/>).
    /// </summary>
    public IVaultSession CreateVault(string filePath, VaultCreateOptions options)
    {
        VaultReadOnlyException.ThrowIfCannotCreate(filePath);
        if (File.Exists(filePath))
            throw new IOException("A file already exists at that location.");

        var (header, dek) = VaultCryptography.CreateVault(options);
        SqliteConnection? connection = null;
        try
        {
            connection = Connect(filePath, SqliteOpenMode.ReadWriteCreate);
            using (var transaction = connection.BeginTransaction())
            {
                using var create = connection.CreateCommand();
                create.CommandText = VaultSchema.Create;
                create.ExecuteNonQuery();
                VaultHeaderStore.Write(connection, header);
                transaction.Commit();
            }
            return new VaultSession(filePath, connection, header, dek);
        }
        catch
        {
            // Nothing half-made is left behind: the key is wiped and the new file removed.
            dek.Dispose();
            connection?.Dispose();
            File.Delete(filePath);
            throw;
        }
    }

    public VaultUnlockRequirements ReadRequirements(string filePath)
    {
        var (connection, header) = OpenFile(filePath, SqliteOpenMode.ReadOnly);
        using (connection)
            return new VaultUnlockRequirements(header.Mode,
                header.Slots.Any(s => s.UsesPassphrase), header.Slots.Any(s => s.UsesHardwareKey));
    }

    /// <summary>Throws <see cref="VaultAuthenticationException"/> when the factors open no slot.</summary>
    public IVaultSession OpenVault(string filePath, VaultFactors factors)
    {
        var (connection, header) = OpenFile(filePath, SqliteOpenMode.ReadWrite);
        try
        {
            return new VaultSession(filePath, connection, header, VaultCryptography.UnwrapDek(header, factors));
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>Opens the file and reads its header, turning each way that can fail into its vault exception.</summary>
    private static (SqliteConnection, VaultHeader) OpenFile(string filePath, SqliteOpenMode mode)
    {
        if (!VaultFileReachability.IsReachable(filePath))
            throw new VaultFileMissingException(filePath);
        VaultReadOnlyException.ThrowIfCannotOpen(filePath);

        SqliteConnection? connection = null;
        try
        {
            connection = Connect(filePath, mode);
            var header = VaultHeaderStore.Read(connection).Header;
            if (header.FormatVersion != VaultHeader.CurrentFormatVersion)
                throw new VaultUpgradeException(
                    $"This vault is in format {header.FormatVersion}; this version of the app opens format " +
                    $"{VaultHeader.CurrentFormatVersion} only.");
            return (connection, header);
        }
        catch (Exception e)
        {
            connection?.Dispose();
            if (e is VaultUpgradeException) throw;
            throw new VaultUnreadableException(e);
        }
    }

    /// <summary>An open connection without pooling, so disposing it closes the file.</summary>
    internal static SqliteConnection Connect(string filePath, SqliteOpenMode mode)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            { DataSource = filePath, Mode = mode, Pooling = false }.ToString());
        connection.Open();
        return connection;
    }
}
