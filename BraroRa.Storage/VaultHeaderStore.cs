using BraroRa.Security;
using Microsoft.Data.Sqlite;

namespace BraroRa.Storage;

/// <summary>
/// The key-slot header, kept twice in table <c>header</c>: the primary copy in row 1 and a spare in row 2,
/// always written together, so a damaged primary still leaves a way to open the vault.
/// </summary>
internal static class VaultHeaderStore
{
    public static void Write(SqliteConnection connection, VaultHeader header)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT OR REPLACE INTO header (id, json) VALUES (1, @h), (2, @h);";
        command.Parameters.AddWithValue("@h", VaultHeaderSerializer.Serialize(header));
        command.ExecuteNonQuery();
    }

    /// <summary>The primary copy, or the spare when the primary cannot be read; FromSpare says which.</summary>
    public static (VaultHeader Header, bool FromSpare) Read(SqliteConnection connection) =>
        TryRead(connection, 1) is { } primary
            ? (primary, false)
            : (TryRead(connection, 2) ?? throw new InvalidDataException("Neither copy of the vault header can be read."), true);

    private static VaultHeader? TryRead(SqliteConnection connection, long id)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT json FROM header WHERE id = @id;";
        command.Parameters.AddWithValue("@id", id);
        // Only the copy's own text counts as damage; SQLite failing to read the file is thrown on.
        var json = command.ExecuteScalar() as string;
        try
        {
            return json is null ? null : VaultHeaderSerializer.Deserialize(json);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
