/*
 * Keeps a tally of the entities seen in each conversation, stored in a SQLite "entities" table.
 * Each row's key, display text, count and last message id are encrypted together into one blob,
 * bound to the table, the column and the row id. Observe loads and decrypts every row of the
 * conversation, matches the key ignoring case, and then either inserts a new row or re-encrypts
 * the matched one. Every public method checks the lock callback first and throws while the vault
 * is locked.
 */
using BraroRa.Core.Domain;
using BraroRa.Core.Repositories;
using Microsoft.Data.Sqlite;
using BraroRa.Security;

namespace BraroRa.Storage;

/// <summary>SQLite-backed entity tracking repository. Entity names are encrypted.</summary>
internal sealed class EntityRepository : IEntityRepository
{
    private readonly SqliteConnection _connection;
    private readonly SecureKey _dek;
    private readonly Func<bool> _isLocked;
    private const string Entities = "entities";
    private const string DataColumn = "data_enc";

    public EntityRepository(SqliteConnection connection, SecureKey dek, Func<bool> isLocked)
    {
        _connection = connection;
        _dek = dek;
        _isLocked = isLocked;
    }

    public void Observe(long conversationId, string key, string display, long messageId)
    {
        EnsureUnlocked();
        // Blank or whitespace keys are ignored, so no row is read or written for them.
        if (string.IsNullOrWhiteSpace(key))
            return;
        var existing = LoadRows(conversationId).FirstOrDefault(r =>
            string.Equals(r.Data.Key, key, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            var data = new EntityData(key, display, 1, messageId);
            // A new row starts with count 1; its encrypt callback receives the binding from
            // BoundRow.
            BoundRow.Insert(_connection, Entities,
                [("conversation_id", conversationId)],
                [(DataColumn, b => VaultBlob.Encrypt(_dek, data, b))]);
        }
        else
        {
            var d = existing.Data;
            // Example: stored count 3, display "NYC", last id 57; observing "New York City" at id
            // 40 gives count 4, display "New York City", last id 57. A longer display wins; on a
            // tie the stored one stays.
            var updated = d with
            {
                Count = d.Count + 1,
                Display = display.Length > d.Display.Length ? display : d.Display,
                LastMessageId = Math.Max(d.LastMessageId, messageId)
            };
            // The binding uses the same table, column and row id that LoadRows passes to Decrypt.
            var payload = VaultBlob.Encrypt(_dek, updated,
                BlobBinding.For(Entities, DataColumn, existing.RowId));
            ExecuteNonQuery("UPDATE entities SET data_enc = @d WHERE id = @id;",
                ("@d", payload), ("@id", existing.RowId));
        }
    }

    public void ClearForConversation(long conversationId)
    {
        EnsureUnlocked();
        ExecuteNonQuery("DELETE FROM entities WHERE conversation_id = @c;", ("@c", conversationId));
    }

    /// <summary>
    /// OrderByDescending is stable, so entities with equal counts keep the order the query returned
    /// them in.
    /// </summary>
    public IReadOnlyList<DiscussedEntity> GetForConversation(long conversationId) =>
        LoadRows(conversationId)
            .Select(r => new DiscussedEntity(r.RowId, conversationId, r.Data.Key, r.Data.Display,
                r.Data.Count, r.Data.LastMessageId))
            .OrderByDescending(e => e.Count)
            .ToList();

    private List<Row> LoadRows(long conversationId)
    {
        EnsureUnlocked();
        var rows = new List<Row>();
        using var read = _connection.CreateCommand();
        read.CommandText = "SELECT id, data_enc FROM entities WHERE conversation_id = @c;";
        read.Parameters.AddWithValue("@c", conversationId);
        using var reader = read.ExecuteReader();
        while (reader.Read())
        {
            var rowId = reader.GetInt64(0);
            // Each blob is decrypted against a binding built from its own row id.
            rows.Add(new Row(rowId, VaultBlob.Decrypt<EntityData>(_dek,
                reader.GetFieldValue<byte[]>(1), BlobBinding.For(Entities, DataColumn, rowId))));
        }
        return rows;
    }

    private void ExecuteNonQuery(string sql, params (string, object)[] parameters)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value);
        cmd.ExecuteNonQuery();
    }

    private void EnsureUnlocked()
    {
        if (_isLocked())
            throw new InvalidOperationException("The vault is locked.");
    }

    private sealed record EntityData(string Key, string Display, int Count, long LastMessageId);
    private sealed record Row(long RowId, EntityData Data);
}
