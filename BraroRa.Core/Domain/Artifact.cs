namespace BraroRa.Core.Domain;

public enum ArtifactKind
{
    Image,
}

/// <summary>Something made in the vault (a picture); its bytes are read apart from this record.</summary>
public sealed record Artifact(long Id, ArtifactKind Kind, string Prompt, string ModuleId, int Width, int Height,
    string MediaType, DateTimeOffset CreatedUtc);
