/*
 * Routes every inference call to one active engine chosen from a fixed list of entries. The
 * constructor makes the first available entry active, and subscribes to each entry's StateChanged
 * but forwards only the active one's. SelectBackendAsync unloads the current engine before
 * switching, then raises StateChanged with the new engine's state so the screens refresh. Every
 * other member reads _active at the moment of the call, so a switch takes effect on the next call.
 */
using BraroRa.Core.Inference;

namespace BraroRa.Inference;

/// <summary>Passes every call to the active backend; switching unloads the one left behind.</summary>
public sealed class InferenceRouter : IInferenceRouter
{
    private readonly IReadOnlyList<BackendEntry> _entries;
    private BackendEntry _active;

    public InferenceRouter(IReadOnlyList<BackendEntry> entries)
    {
        _entries = entries;
        // With no available entry the first one is used anyway; an empty list makes entries[0]
        // throw, so at least one entry is required.
        _active = entries.FirstOrDefault(e => e.Descriptor.IsAvailable) ?? entries[0];
        // Only the active backend's state changes reach the screens.
        foreach (var entry in entries)
            entry.Service.StateChanged += s => { if (entry == _active) StateChanged?.Invoke(s); };
    }

    public event Action<ModelLoadState>? StateChanged;

    public IReadOnlyList<InferenceBackendDescriptor> Backends => _entries.Select(e => e.Descriptor).ToList();
    public InferenceBackendDescriptor ActiveBackend => _active.Descriptor;
    public string? ActiveBackendId => _active.Descriptor.Id;

    public async Task SelectBackendAsync(string id, CancellationToken ct)
    {
        // An unknown id throws before anything is unloaded.
        var next = _entries.FirstOrDefault(e => e.Descriptor.Id == id)
            ?? throw new ArgumentException($"No backend named {id}.", nameof(id));
        // Selecting the engine that is already active changes nothing and keeps its model loaded.
        if (next == _active) return;
        ct.ThrowIfCancellationRequested();
        // The old engine unloads while it is still active, so its Unloading and Unloaded events
        // still reach the screens.
        await _active.Service.UnloadAsync();
        _active = next;
        // Raised by hand because the new engine raised no event of its own on becoming active.
        StateChanged?.Invoke(next.Service.State);
    }

    public ModelLoadState State => _active.Service.State;
    public ModelInfo? ActiveModel => _active.Service.ActiveModel;
    public int ActiveContextSize => _active.Service.ActiveContextSize;
    public int EffectiveGpuLayers => _active.Service.EffectiveGpuLayers;
    public PromptTemplateFormat ActiveTemplate => _active.Service.ActiveTemplate;
    public bool EmbeddingsAvailable => _active.Service.EmbeddingsAvailable;
    public string? EmbeddingSignature => _active.Service.EmbeddingSignature;
    public void ConfigureNative(string? path) => _active.Service.ConfigureNative(path);
    public string DescribeHardware() => _active.Service.DescribeHardware();
    public IReadOnlyList<ModelInfo> ListModels(string folder) => _active.Service.ListModels(folder);
    public bool IsEmbeddingModel(ModelInfo model) => _active.Service.IsEmbeddingModel(model);
    public GpuFit EstimateGpuFit(ModelInfo model) => _active.Service.EstimateGpuFit(model);
    public Task LoadAsync(ModelInfo model, ModelLoadParams loadParams, CancellationToken ct) => _active.Service.LoadAsync(model, loadParams, ct);
    public Task UnloadAsync() => _active.Service.UnloadAsync();
    public IAsyncEnumerable<string> GenerateAsync(GenerationRequest request, CancellationToken ct) => _active.Service.GenerateAsync(request, ct);
    public Task<float[]> EmbedAsync(string text, CancellationToken ct) => _active.Service.EmbedAsync(text, ct);
}
