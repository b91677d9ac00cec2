/*
 * Stores saved personas in the personas table, each sealed whole; an update opens the stored
 * persona and reseals it with the new name and text.
 */
using BraroRa.Core.Domain;
using BraroRa.Core.Repositories;
using BraroRa.Security;
using Microsoft.Data.Sqlite;

namespace BraroRa.Storage;

/// <summary>Saved personas, each sealed whole.</summary>
internal sealed class PersonaRepository(SqliteConnection connection, SecureKey dek, Func<bool> isLocked)
    : SealedRepository(connection, dek, isLocked), IPersonaRepository
{
    private const string Personas = "personas";

    public IReadOnlyList<Persona> GetAll() => Load<Persona>(Personas);

    /// <summary>
    /// The new row id becomes the persona's Id, and the creation time is taken now.
    /// </summary>
    public Persona Create(string name, string text) =>
        Insert(Personas, id => new Persona(id, name, text, DateTimeOffset.UtcNow));

    public void Update(long id, string name, string text)
    {
        // An unknown id is ignored, and the other fields, such as the creation time, are kept by
        // the with expression.
        if (Find<Persona>(Personas, id) is { } persona)
            Update(Personas, id, persona with { Name = name, Text = text });
    }

    public void Delete(long id) => Execute("DELETE FROM personas WHERE id = @id;", ("@id", id));
}
