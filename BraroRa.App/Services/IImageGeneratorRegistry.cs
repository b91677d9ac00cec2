using BraroRa.Core.Generation;

namespace BraroRa.App.Services;

/// <summary>The image modules the app holds, one of them active.</summary>
public interface IImageGeneratorRegistry
{
    IReadOnlyList<ImageModuleDescriptor> Modules { get; }

    ImageModuleDescriptor ActiveModule { get; }

    /// <summary>The active module's id.</summary>
    string ActiveModuleId => ActiveModule.Id;

    event Action? ModuleChanged;

    /// <summary>False, with the active module unchanged, when no module has that id.</summary>
    bool SelectModule(string moduleId);

    Task<GeneratedImage> GenerateAsync(ImageRequest request, CancellationToken ct);
}
