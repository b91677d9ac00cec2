using BraroRa.Security;
using Microsoft.Data.Sqlite;

namespace BraroRa.Storage;

/// <summary>
/// What the repositories share: a row's content is sealed in its <c>data_enc</c> cell, bound to that cell,
/// and only the columns queries need stay plain. Every call refuses work once the vault is locked.
/// </summary>
internal abstract class SealedRepository
{
    protected const string Data = "data_enc";
    protected readonly SqliteConnection Connection;
    protected readonly SecureKey Dek;
    private readonly Func<bool> _isLocked;

    protected SealedRepository(SqliteConnection connection, SecureKey dek, Func<bool> isLocked)
    {
        Connection = connection;
        Dek = dek;
        _isLocked = isLocked;
    }

    protected void EnsureUnlocked()
    {
        if (_isLocked())
            throw new InvalidOperationException("The vault is locked.");
    }

    /// <summary>Inserts a row; <paramref name="make"/> is given the new row's id, and what it returns is sealed.</summary>
    protected T Insert<T>(string table, Func<long, T> make, params (string Column, object? Value)[] plain)
    {
        EnsureUnlocked();
        T value = default!;
        BoundRow.Insert(Connection, table, plain,
            [(Data, b => VaultBlob.Encrypt(Dek, value = make(b.RowId), b))]);
        return value;
    }

    /// <summary>Seals <paramref name="value"/> over the content of row <paramref name="id"/>.</summary>
    protected void Update<T>(string table, long id, T value) =>
        Execute($"UPDATE {table} SET {Data} = @d WHERE id = @id;",
            ("@d", VaultBlob.Encrypt(Dek, value, BlobBinding.For(table, Data, id))), ("@id", id));

    /// <summary>Opens the content of the rows <paramref name="where"/> picks, in id order.</summary>
    protected List<T> Load<T>(string table, string where = "", params (string Name, object Value)[] parameters)
    {
        using var read = Command($"SELECT id, {Data} FROM {table} {where} ORDER BY id;", parameters);
        using var reader = read.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read())
            rows.Add(VaultBlob.Decrypt<T>(Dek, reader.GetFieldValue<byte[]>(1),
                BlobBinding.For(table, Data, reader.GetInt64(0))));
        return rows;
    }

    protected T? Find<T>(string table, long id) => Load<T>(table, "WHERE id = @id", ("@id", id)).FirstOrDefault();

    protected void Execute(string sql, params (string Name, object Value)[] parameters)
    {
        using var command = Command(sql, parameters);
        command.ExecuteNonQuery();
    }

    protected SqliteCommand Command(string sql, params (string Name, object Value)[] parameters)
    {
        EnsureUnlocked();
        var command = Connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        return command;
    }
}
