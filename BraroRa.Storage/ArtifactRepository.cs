/*
 * Stores generated pictures in the artifacts table. Add seals the Artifact description into
 * data_enc and the image bytes into bytes_enc, each bound to its own column and row. GetAll
 * therefore opens only the descriptions, and GetBytes opens one image on its own.
 */
using BraroRa.Core.Domain;
using BraroRa.Core.Repositories;
using BraroRa.Security;
using Microsoft.Data.Sqlite;

namespace BraroRa.Storage;

/// <summary>Made pictures: the description sealed in <c>data_enc</c>, the image bytes sealed apart in <c>bytes_enc</c>.</summary>
internal sealed class ArtifactRepository(SqliteConnection connection, SecureKey dek, Func<bool> isLocked)
    : SealedRepository(connection, dek, isLocked), IArtifactRepository
{
    private const string Artifacts = "artifacts";
    private const string BytesColumn = "bytes_enc";

    public Artifact Add(ArtifactKind kind, string prompt, string moduleId, int width, int height, string mediaType, byte[] bytes)
    {
        EnsureUnlocked();
        // Assigned inside the data_enc lambda only when BoundRow.Insert runs it with the new row
        // id, so it stays null until the insert has happened.
        Artifact artifact = null!;
        // No plain columns are written, and both sealed cells get the same row's binding source b.
        BoundRow.Insert(Connection, Artifacts, [],
        [
            (Data, b => VaultBlob.Encrypt(Dek, artifact = new Artifact(b.RowId, kind, prompt, moduleId, width, height,
                mediaType, DateTimeOffset.UtcNow), b)),
            (BytesColumn, b => VaultBlob.Seal(Dek, bytes, b)),
        ]);
        return artifact;
    }

    public IReadOnlyList<Artifact> GetAll() => Load<Artifact>(Artifacts);

    public byte[]? GetBytes(long id)
    {
        using var read = Command("SELECT bytes_enc FROM artifacts WHERE id = @id;", ("@id", id));
        // A missing id yields no scalar and so null, while a blob that is not this row's bytes_enc
        // makes Open throw.
        return read.ExecuteScalar() is byte[] blob
            ? VaultBlob.Open(Dek, blob, BlobBinding.For(Artifacts, BytesColumn, id))
            : null;
    }

    /// <summary>
    /// Removing the row drops both sealed cells together.
    /// </summary>
    public void Delete(long id) => Execute("DELETE FROM artifacts WHERE id = @id;", ("@id", id));
}
