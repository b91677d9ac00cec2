using System.Security.Cryptography;
using BraroRa.Core.Vault;
using BraroRa.Security;
using Microsoft.Data.Sqlite;

namespace BraroRa.Storage;

/// <summary>
/// Checks a vault file against its data key: SQLite's own integrity check (Container faults), the header's
/// primary copy (a Header fault when only the spare reads), and every sealed cell, which must open under its
/// own binding (a Record fault each). It proves the blobs are the vault's own, not that nothing was deleted.
/// </summary>
internal static class VaultIntegrity
{
    public static VaultIntegrityReport Verify(SqliteConnection connection, SecureKey dek, CancellationToken cancellation)
    {
        var faults = new List<VaultFault>();
        var records = 0;
        Read(connection, "PRAGMA integrity_check;", "file", faults, reader =>
        {
            if (reader.GetString(0) != "ok")
                faults.Add(new VaultFault(VaultFaultKind.Container, "file", reader.GetString(0)));
        });

        if (VaultHeaderStore.Read(connection).FromSpare)
            faults.Add(new VaultFault(VaultFaultKind.Header, "header", "The primary copy cannot be read; the spare is in use."));

        foreach (var (table, column) in VaultSchema.Sealed)
            Read(connection, $"SELECT id, {column} FROM {table};", table, faults, reader =>
            {
                cancellation.ThrowIfCancellationRequested();
                records++;
                var id = reader.GetInt64(0);
                try
                {
                    VaultBlob.Open(dek, reader.GetFieldValue<byte[]>(1), BlobBinding.For(table, column, id));
                }
                catch (CryptographicException e)
                {
                    faults.Add(new VaultFault(VaultFaultKind.Record, $"{table}.{column} row {id}", e.Message));
                }
            });

        return new VaultIntegrityReport(records, faults);
    }

    /// <summary>Runs <paramref name="sql"/> over every row; SQLite failing to read the file is a Container fault.</summary>
    private static void Read(SqliteConnection connection, string sql, string location, List<VaultFault> faults,
        Action<SqliteDataReader> row)
    {
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            using var reader = command.ExecuteReader();
            while (reader.Read())
                row(reader);
        }
        catch (SqliteException e)
        {
            faults.Add(new VaultFault(VaultFaultKind.Container, location, e.Message));
        }
    }
}
