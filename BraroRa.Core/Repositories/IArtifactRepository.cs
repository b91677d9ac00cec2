/*
 * Storage contract for made pictures: records come back without their bytes, which GetBytes
 * fetches by id.
 */
using BraroRa.Core.Domain;

namespace BraroRa.Core.Repositories;

public interface IArtifactRepository
{
    Artifact Add(ArtifactKind kind, string prompt, string moduleId, int width, int height, string mediaType, byte[] bytes);

    IReadOnlyList<Artifact> GetAll();

    byte[]? GetBytes(long id);

    void Delete(long id);
}
