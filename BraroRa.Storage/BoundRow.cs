using Microsoft.Data.Sqlite;

namespace BraroRa.Storage;

/// <summary>
/// Sealing a row whose ciphertexts are bound to their cell. The seal is a pure
/// function of the cell identity, and the identity is the row's own rowid — which
/// SQLite only mints at INSERT. So an INSERT cannot both choose
/// its id and have that id feed the seal; it has to be discovered.
///
/// This does it in three steps inside one transaction:
///   1. reserve — INSERT the plaintext columns with placeholder blobs and read the id
///      back with <c>last_insert_rowid()</c>;
///   2. UPDATE the encrypted columns with the real ciphertexts, which now bind to an
///      identity that is known;
///   3. commit. Until here nothing is visible, so there is no instant at which a row
///      carries ciphertexts sealed against a different row, and a rollback leaves
///      nothing behind.
/// </summary>
internal static class BoundRow
{
    public static long Insert(
        SqliteConnection connection,
        string table,
        IReadOnlyList<(string Column, object? Value)> plain,
        IReadOnlyList<(string Column, Func<BlobBinding, byte[]> Seal)> encrypted)
    {
        using SqliteTransaction transaction = connection.BeginTransaction();
        // If Reserve or Seal throws, disposing the uncommitted transaction rolls the placeholder
        // row back.
        long id = Reserve(connection, table, plain, encrypted);
        Seal(connection, table, id, encrypted);
        transaction.Commit();
        return id;
    }

    private static long Reserve(
        SqliteConnection connection,
        string table,
        IReadOnlyList<(string Column, object? Value)> plain,
        IReadOnlyList<(string Column, Func<BlobBinding, byte[]> Seal)> encrypted)
    {
        List<string> columns = plain.Select(p => p.Column).Concat(encrypted.Select(e => e.Column)).ToList();
        IEnumerable<string> parameters = columns.Select((_, i) => $"@p{i}");

        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
            $"INSERT INTO {table} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", parameters)}); " +
            "SELECT last_insert_rowid();";

        // Parameter numbering runs through plain columns then encrypted ones, matching the column
        // list order built above.
        int index = 0;
        foreach ((string _, object? value) in plain)
            command.Parameters.AddWithValue($"@p{index++}", value);
        foreach (var _ in encrypted)
            command.Parameters.AddWithValue($"@p{index++}", Array.Empty<byte>());

        // The INSERT and SELECT run as one command on this connection, so the rowid read back is
        // the one just inserted.
        return (long)command.ExecuteScalar()!;
    }

    private static void Seal(
        SqliteConnection connection,
        string table,
        long id,
        IReadOnlyList<(string Column, Func<BlobBinding, byte[]> Seal)> encrypted)
    {
        using SqliteCommand command = connection.CreateCommand();
        // The WHERE clause matches column id while the value came from last_insert_rowid(); this
        // holds only if id is the table's rowid alias, otherwise the UPDATE may touch no row or
        // another row.
        command.CommandText =
            $"UPDATE {table} SET {string.Join(", ", encrypted.Select((e, i) => $"{e.Column} = @b{i}"))} " +
            "WHERE id = @id;";

        for (int i = 0; i < encrypted.Count; i++)
        {
            (string column, Func<BlobBinding, byte[]> seal) = encrypted[i];
            // Each seal call sees the table, column and freshly reserved id, so a ciphertext moved
            // to another cell no longer matches its binding.
            command.Parameters.AddWithValue($"@b{i}", seal(BlobBinding.For(table, column, id)));
        }

        command.Parameters.AddWithValue("@id", id);
        command.ExecuteNonQuery();
    }
}
