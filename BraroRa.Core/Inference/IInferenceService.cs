namespace BraroRa.Core.Inference;

/// <summary>One local model engine: lists, loads and unloads models, streams replies and embeds text.</summary>
public interface IInferenceService
{
    ModelLoadState State { get; }

    event Action<ModelLoadState>? StateChanged;

    ModelInfo? ActiveModel { get; }

    int ActiveContextSize { get; }

    int EffectiveGpuLayers { get; }

    PromptTemplateFormat ActiveTemplate { get; }

    /// <summary>The loaded model can embed text.</summary>
    bool EmbeddingsAvailable { get; }

    /// <summary>Names how embeddings are made now; vectors made under another signature are not comparable.</summary>
    string? EmbeddingSignature { get; }

    /// <summary>Points native library loading at a folder; only before the first native call.</summary>
    void ConfigureNative(string? path);

    string DescribeHardware();

    IReadOnlyList<ModelInfo> ListModels(string folder);

    bool IsEmbeddingModel(ModelInfo model);

    GpuFit EstimateGpuFit(ModelInfo model);

    Task LoadAsync(ModelInfo model, ModelLoadParams loadParams, CancellationToken ct);

    Task UnloadAsync();

    /// <summary>Streams the reply to the request, piece by piece, until done or cancelled.</summary>
    IAsyncEnumerable<string> GenerateAsync(GenerationRequest request, CancellationToken ct);

    Task<float[]> EmbedAsync(string text, CancellationToken ct);
}

/// <summary>Chooses among the engines ("backends") and passes every call to the active one.</summary>
public interface IInferenceRouter : IInferenceService
{
    IReadOnlyList<InferenceBackendDescriptor> Backends { get; }

    InferenceBackendDescriptor ActiveBackend { get; }

    string? ActiveBackendId { get; }

    Task SelectBackendAsync(string id, CancellationToken ct);
}
