/*
 * Runs GGUF models in-process through LLamaSharp on the CPU path. LoadAsync and UnloadAsync share
 * one gate, free any previous weights first, and move State through Loading or Unloading with a
 * StateChanged event at each step. GenerateAsync and EmbedAsync both need a loaded model:
 * generation builds the prompt from the template and streams a fresh stateless run, while
 * embedding lazily builds a second context over the same weights. Model shape and layer count come
 * from the file's GGUF metadata, and host memory from the GC's view.
 */
using System.Runtime.CompilerServices;
using System.Text;
using BraroRa.Core.Inference;
using BraroRa.Core.Text;
using LLama;
using LLama.Common;
using LLama.Native;
using LLama.Sampling;

namespace BraroRa.Inference;

/// <summary>The built-in engine: GGUF models run in-process by llama.cpp through LLamaSharp.</summary>
public sealed class LlamaInferenceService : IInferenceService
{
    public static InferenceBackendDescriptor Descriptor { get; } = new(
        "llama-cpp", "llama.cpp (built in)", "Runs GGUF model files on this computer.", BackendKind.Gguf, true);

    /// <summary>
    /// Serialises loads and unloads so only one set of weights is built or freed at a time.
    /// </summary>
    private readonly SemaphoreSlim _loadGate = new(1, 1);
    /// <summary>
    /// One embedding at a time; it also keeps the lazy creation of _embedder to a single instance.
    /// </summary>
    private readonly SemaphoreSlim _embedGate = new(1, 1);
    private LLamaWeights? _weights;
    private ModelParams? _params;
    private LLamaEmbedder? _embedder;

    public ModelLoadState State { get; private set; }
    public event Action<ModelLoadState>? StateChanged;
    public ModelInfo? ActiveModel { get; private set; }
    public int ActiveContextSize { get; private set; }
    public int EffectiveGpuLayers { get; private set; }
    public PromptTemplateFormat ActiveTemplate { get; private set; }
    /// <summary>
    /// Any loaded model counts, since the embedder is built on demand over the loaded weights.
    /// </summary>
    public bool EmbeddingsAvailable => State == ModelLoadState.Loaded;
    public string? EmbeddingSignature { get; private set; }

    public void ConfigureNative(string? path)
    {
        // Blank paths are ignored, as are calls made after the native library has loaded.
        if (!string.IsNullOrWhiteSpace(path) && !NativeLibraryConfig.LLama.LibraryHasLoaded)
            NativeLibraryConfig.All.WithSearchDirectory(path);
    }

    public string DescribeHardware()
    {
        var host = ReadHost();
        // Always reports no GPU, because this engine reads none.
        return $"CPU: {Environment.ProcessorCount} threads · RAM: {ByteSize.Describe(host.TotalBytes)} " +
               $"({ByteSize.Describe(host.AvailableBytes)} free) · no GPU";
    }

    /// <summary>
    /// Only the folder itself is searched, sorted by file name ignoring case; a missing folder
    /// throws.
    /// </summary>
    public IReadOnlyList<ModelInfo> ListModels(string folder) =>
        Directory.EnumerateFiles(folder, "*.gguf")
            .Select(p => new ModelInfo(Path.GetFileName(p), p, new FileInfo(p).Length))
            .OrderBy(m => m.FileName, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Encoder architectures (the BERT family, T5's encoder) only embed text and cannot chat.</summary>
    public bool IsEmbeddingModel(ModelInfo model) =>
        GgufMetadata.Read(model.FullPath).GetValueOrDefault("general.architecture") is string arch
        && (arch.Contains("bert") || arch == "t5encoder");

    /// <summary>
    /// The CPU backend reads no GPU, so no layer is planned onto one and the verdict is "CPU only";
    /// the layer count comes from the file's own metadata.
    /// </summary>
    public GpuFit EstimateGpuFit(ModelInfo model)
    {
        var shape = ShapeOf(model);
        return new GpuFit(false, 0, shape.BlockCount, model.SizeBytes, shape, null, ReadHost());
    }

    public async Task LoadAsync(ModelInfo model, ModelLoadParams loadParams, CancellationToken ct)
    {
        // The wait sits outside try, so a cancelled wait never releases a gate it did not take.
        await _loadGate.WaitAsync(ct);
        try
        {
            // Any previous model is freed first, so a reload never holds two sets of weights.
            Release();
            SetState(ModelLoadState.Loading);
            ConfigureNative(loadParams.NativeLibraryPath);
            var fit = EstimateGpuFit(model);
            // Negative means automatic and takes the fit's recommendation; otherwise the request
            // is capped at the fit's total, e.g. 99 against 32 layers gives 32.
            var layers = loadParams.GpuLayerCount < 0 ? fit.RecommendedGpuLayers : Math.Min(loadParams.GpuLayerCount, fit.TotalLayers);
            var modelParams = new ModelParams(model.FullPath) { ContextSize = (uint)loadParams.ContextSize, GpuLayerCount = layers };
            _weights = await LLamaWeights.LoadFromFileAsync(modelParams, ct);
            // These are set only after the weights loaded, so a failed load leaves none of them
            // behind.
            _params = modelParams;
            ActiveModel = model;
            ActiveContextSize = loadParams.ContextSize;
            // A native library without GPU offload reports 0, whatever layer count was asked for.
            EffectiveGpuLayers = NativeApi.llama_supports_gpu_offload() ? layers : 0;
            ActiveTemplate = loadParams.Template;
            // Vectors stay comparable only under the same file and width, e.g. "model.gguf (4096
            // dimensions)".
            EmbeddingSignature = $"{model.FileName} ({_weights.EmbeddingSize} dimensions)";
            SetState(ModelLoadState.Loaded);
        }
        catch (Exception ex)
        {
            // Frees whatever a half-finished load built; the exception still reaches the caller.
            Release();
            // A cancelled load lost to a newer request; it is no fault of the model.
            SetState(ex is OperationCanceledException ? ModelLoadState.Unloaded : ModelLoadState.Failed);
            throw;
        }
        finally
        {
            _loadGate.Release();
        }
    }

    public async Task UnloadAsync()
    {
        await _loadGate.WaitAsync();
        try
        {
            // Already unloaded: no Unloading or Unloaded events are raised again.
            if (State == ModelLoadState.Unloaded) return;
            SetState(ModelLoadState.Unloading);
            Release();
            SetState(ModelLoadState.Unloaded);
        }
        finally
        {
            _loadGate.Release();
        }
    }

    public async IAsyncEnumerable<string> GenerateAsync(GenerationRequest request, [EnumeratorCancellation] CancellationToken ct)
    {
        // As an async iterator, this check runs on the first MoveNextAsync, not when the method is
        // called.
        var weights = _weights ?? throw new InvalidOperationException("No model is loaded.");
        // Auto takes the template the model file carries; the others are llama.cpp's built-in templates.
        var template = ActiveTemplate == PromptTemplateFormat.Auto
            ? new LLamaTemplate(weights)
            : new LLamaTemplate(ActiveTemplate.ToString().ToLowerInvariant());
        // Role names are the enum names lower-cased: system, user, assistant.
        foreach (var turn in request.Turns) template.Add(turn.Role.ToString().ToLowerInvariant(), turn.Text);
        // Ends the prompt with an open assistant turn, so the model writes the reply instead of
        // continuing the last turn.
        template.AddAssistant = true;
        var prompt = Encoding.UTF8.GetString(template.Apply());
        var inference = new InferenceParams
        {
            MaxTokens = request.MaxTokens,
            SamplingPipeline = new DefaultSamplingPipeline
            {
                Temperature = request.Temperature, TopP = request.TopP, RepeatPenalty = request.RepeatPenalty,
            },
        };
        // A fresh stateless executor per call carries no context over, so the whole conversation
        // is sent each time; empty pieces are dropped.
        await foreach (var piece in new StatelessExecutor(weights, _params!).InferAsync(prompt, inference, ct))
            if (piece.Length > 0) yield return piece;
    }

    public async Task<float[]> EmbedAsync(string text, CancellationToken ct)
    {
        await _embedGate.WaitAsync(ct);
        try
        {
            var weights = _weights ?? throw new InvalidOperationException("No model is loaded.");
            // Made on first use: a second context over the loaded chat model, pooled to one vector.
            _embedder ??= new LLamaEmbedder(weights, new ModelParams(_params!.ModelPath)
            {
                ContextSize = _params.ContextSize, Embeddings = true, PoolingType = LLamaPoolingType.Mean,
            });
            // Mean pooling gives one vector for the text, so the first entry is the result.
            return (await _embedder.GetEmbeddings(text, ct))[0];
        }
        finally
        {
            _embedGate.Release();
        }
    }

    private void Release()
    {
        // The embedder goes before the weights it was built over, then every load field is
        // cleared.
        _embedder?.Dispose();
        _weights?.Dispose();
        (_embedder, _weights, _params, ActiveModel, EmbeddingSignature) = (null, null, null, null, null);
        (ActiveContextSize, EffectiveGpuLayers) = (0, 0);
    }

    /// <summary>
    /// Both callers hold the load gate, so events arrive in the order the states were set.
    /// </summary>
    private void SetState(ModelLoadState state)
    {
        State = state;
        StateChanged?.Invoke(state);
    }

    /// <summary>
    /// Keys missing from the metadata read as 0, which KvCacheBytes treats as no cache.
    /// </summary>
    private static ModelShape ShapeOf(ModelInfo model)
    {
        var meta = GgufMetadata.Read(model.FullPath);
        return new ModelShape(GgufMetadata.Int(meta, "block_count"), GgufMetadata.Int(meta, "embedding_length"),
            GgufMetadata.Int(meta, "attention.head_count"), GgufMetadata.Int(meta, "attention.head_count_kv"));
    }

    private static HostMemory ReadHost()
    {
        var gc = GC.GetGCMemoryInfo();
        // Free memory is the GC's total minus its current load, e.g. 16 GiB with 10 GiB in use
        // gives 6 GiB.
        return new HostMemory(gc.TotalAvailableMemoryBytes, gc.TotalAvailableMemoryBytes - gc.MemoryLoadBytes);
    }
}
