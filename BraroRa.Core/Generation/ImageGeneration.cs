namespace BraroRa.Core.Generation;

/// <summary>What the image studio shows about one picture-making module.</summary>
public sealed record ImageModuleDescriptor(string Id, string DisplayName, string Description);

public sealed record ImageRequest
{
    public required string Prompt { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
}

public sealed record GeneratedImage(string Prompt, string ModuleId, int Width, int Height, byte[] Png);

/// <summary>One picture-making module.</summary>
public interface IImageGenerator
{
    ImageModuleDescriptor Descriptor { get; }

    Task<GeneratedImage> GenerateAsync(ImageRequest request, CancellationToken ct);
}

/// <summary>
/// The module that ships with the app. No image engine is built in, so it only says so.
/// </summary>
public sealed class BuiltInImageGenerator : IImageGenerator
{
    public ImageModuleDescriptor Descriptor { get; } =
        new("builtin", "Built-in", "No image engine is built into this version.");

    public Task<GeneratedImage> GenerateAsync(ImageRequest request, CancellationToken ct) =>
        throw new NotSupportedException("No image engine is built into this version of the app.");
}
