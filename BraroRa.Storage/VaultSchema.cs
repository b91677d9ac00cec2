namespace BraroRa.Storage;

/// <summary>
/// The vault file's tables, created with each new vault. Every <c>id INTEGER PRIMARY KEY</c> is the rowid
/// that <see cref="BoundRow"/> binds blobs to; the <c>*_enc</c> cells are sealed, the rest is what queries need.
/// </summary>
internal static class VaultSchema
{
    public const string Create = """
        CREATE TABLE header (id INTEGER PRIMARY KEY, json TEXT NOT NULL);
        CREATE TABLE settings (id INTEGER PRIMARY KEY, data_enc BLOB NOT NULL);
        CREATE TABLE conversations (id INTEGER PRIMARY KEY, data_enc BLOB NOT NULL);
        CREATE TABLE messages (id INTEGER PRIMARY KEY, conversation_id INTEGER NOT NULL, data_enc BLOB NOT NULL);
        CREATE TABLE personas (id INTEGER PRIMARY KEY, data_enc BLOB NOT NULL);
        CREATE TABLE memories (id INTEGER PRIMARY KEY, data_enc BLOB NOT NULL);
        CREATE TABLE vectors (id INTEGER PRIMARY KEY, memory_id INTEGER NOT NULL, data_enc BLOB NOT NULL);
        CREATE TABLE artifacts (id INTEGER PRIMARY KEY, data_enc BLOB NOT NULL, bytes_enc BLOB NOT NULL);
        CREATE TABLE entities (id INTEGER PRIMARY KEY, conversation_id INTEGER NOT NULL, data_enc BLOB NOT NULL);
        """;

    /// <summary>Every sealed cell's table and column.</summary>
    public static readonly (string Table, string Column)[] Sealed =
    [
        ("settings", "data_enc"), ("conversations", "data_enc"), ("messages", "data_enc"), ("personas", "data_enc"),
        ("memories", "data_enc"), ("vectors", "data_enc"), ("artifacts", "data_enc"), ("artifacts", "bytes_enc"),
        ("entities", "data_enc"),
    ];
}
