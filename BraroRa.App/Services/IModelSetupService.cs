using BraroRa.App.ViewModels;

namespace BraroRa.App.Services;

/// <summary>
///   Discovers, loads and remembers GGUF models.
/// </summary>
public interface IModelSetupService
{
    /// <summary>Scans a folder for <c>.gguf</c> files and classifies them.</summary>
    ModelListing List(string folder);

    /// <summary>Remembers a folder in the (encrypted) config as one to scan.</summary>
    void RememberFolder(string folder);

    /// <summary>
    ///   Loads the model into the inference engine and remembers it.
    /// </summary>
    Task LoadAndPersistAsync(ModelOption option, CancellationToken ct);
}
