using BraroRa.Core.Domain;
using BraroRa.Core.Inference;

namespace BraroRa.Core.Settings;

/// <summary>What has been recorded about one model file: how to load it and how to sample from it.</summary>
public sealed record ModelProfile
{
    public required string ModelFileName { get; init; }
    public int ContextSize { get; init; } = 4096;
    /// <summary>Negative: automatic.</summary>
    public int GpuLayerCount { get; init; } = -1;
    public long? FileSizeBytes { get; init; }
    public float Temperature { get; init; } = 0.7f;
    public float TopP { get; init; } = 0.9f;
    public int MaxTokens { get; init; } = 1024;
    public PromptTemplateFormat Template { get; init; }
    public long? DefaultPersonaId { get; init; }

    /// <summary>The load parameters, with a conversation's context and GPU overrides over the profile's.</summary>
    public ModelLoadParams ToLoadParams(string? customNativeLibraryPath, ConversationSettings? overrides = null) => new()
    {
        NativeLibraryPath = customNativeLibraryPath,
        ContextSize = overrides?.ContextSize ?? ContextSize,
        GpuLayerCount = overrides?.GpuLayerCount ?? GpuLayerCount,
        Template = Template,
    };
}

/// <summary>Everything known for finding the vault's model file again.</summary>
public sealed record ModelSearch
{
    public required string FileName { get; init; }
    public long? ExpectedSizeBytes { get; init; }
    public string? LastUsedFolder { get; init; }
    public IReadOnlyList<string>? RememberedFolders { get; init; }
    public string? VaultFilePath { get; init; }
    public string? AppBaseDirectory { get; init; }
    public string? PortableDirectory { get; init; }
}

/// <summary>Decides where the vault's model is now, and which folder to remember for it.</summary>
public static class ModelLocator
{
    /// <summary>
    /// Looks in the last used folder, the remembered folders, the vault's folder, the app's folder
    /// and the portable folder, in that order. A file whose size differs from the recorded one is
    /// taken only when no folder holds one of the recorded size.
    /// </summary>
    public static string? Locate(ModelSearch search, Func<string, long?> sizeOf)
    {
        var folders = new[] { search.LastUsedFolder }
            .Concat(search.RememberedFolders ?? [])
            .Append(Path.GetDirectoryName(search.VaultFilePath))
            .Append(search.AppBaseDirectory)
            .Append(search.PortableDirectory)
            .Where(f => !string.IsNullOrWhiteSpace(f));
        string? fallback = null;
        foreach (var folder in folders)
        {
            var path = Path.Combine(folder!, search.FileName);
            if (sizeOf(path) is not { } size) continue;
            if (search.ExpectedSizeBytes is null || search.ExpectedSizeBytes == size) return path;
            fallback ??= path;
        }
        return fallback;
    }

    /// <summary>The folder that holds the model, or null when the path does not name it.</summary>
    public static string? RootOf(string modelPath, string modelName) =>
        PathComparison.Match(Path.GetFileName(modelPath), modelName) ? Path.GetDirectoryName(modelPath) : null;
}
