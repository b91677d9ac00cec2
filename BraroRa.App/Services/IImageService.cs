/*
 * Contract for choosing an image module, generating artifacts from a prompt, and listing, reading
 * or deleting stored artifacts.
 */
using BraroRa.Core.Domain;
using BraroRa.Core.Generation;

namespace BraroRa.App.Services;

public interface IImageService
{
    event Action? ArtifactsChanged;

    IReadOnlyList<ImageModuleDescriptor> Modules { get; }
    ImageModuleDescriptor ActiveModule { get; }
    string ActiveModuleId { get; }
    bool SelectModule(string moduleId);

    /// <summary>
    /// The cancellation token lets a caller abandon a long generation before it returns an
    /// artifact.
    /// </summary>
    Task<Artifact> GenerateAsync(string prompt, CancellationToken ct);

    IReadOnlyList<Artifact> GetAll();
    /// <summary>Null while the vault is locked.</summary>
    byte[]? GetBytes(long id);
    void Delete(long id);
}
