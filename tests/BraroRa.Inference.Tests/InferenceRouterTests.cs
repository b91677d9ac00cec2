/*
 * Drives the inference router, with one llama backend, over the tiny GGUF files that
 * TinyGgufWriter writes into a per-test temp folder. The tests list the folder into a catalog and
 * estimate GPU fit, load a model and follow its state events through streaming, cancellation,
 * embedding and unload, and load a half-truncated file to see the failure reach both the caller
 * and the state. Dispose unloads before deleting the folder.
 */
using BraroRa.Core.Domain;
using BraroRa.Core.Inference;
using BraroRa.Inference;
using BraroRa.Stubs.TinyGguf;
using Xunit;

namespace BraroRa.Inference.Tests;

public sealed class InferenceRouterTests : IDisposable
{
    /// <summary>
    /// A new folder name per test instance, from a fresh Guid.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "braro-inference-" + Guid.NewGuid().ToString("N"));
    private readonly InferenceRouter _router =
        new([new BackendEntry(LlamaInferenceService.Descriptor, new LlamaInferenceService())]);

    public InferenceRouterTests() => TinyGgufWriter.WriteModels(_folder);

    public void Dispose()
    {
        // Blocks until the model is unloaded, before its files are deleted.
        _router.UnloadAsync().Wait();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void Listing_offers_the_chat_model_with_a_fit_and_notes_the_embedding_file()
    {
        // The embedding file is listed but kept out of the chat models, and the note names it.
        var catalog = ModelCatalogBuilder.Build(_router.ListModels(_folder), _router.IsEmbeddingModel);

        var chat = Assert.Single(catalog.Chat);
        Assert.Equal(TinyGgufWriter.ChatFileName, chat.FileName);
        var fit = _router.EstimateGpuFit(chat);
        // The tiny chat model has 2 layers and is summarized as running on CPU only.
        Assert.Equal(("CPU only", 2), (fit.Summary, fit.TotalLayers));
        Assert.Contains(TinyGgufWriter.EmbeddingFileName, catalog.ExcludedNote);
    }

    [Fact]
    public async Task Model_loads_streams_until_cancelled_embeds_and_unloads()
    {
        var states = new List<ModelLoadState>();
        // Records every state change in order.
        _router.StateChanged += states.Add;
        var model = _router.ListModels(_folder).Single(m => m.FileName == TinyGgufWriter.ChatFileName);

        await _router.LoadAsync(model, new ModelLoadParams { ContextSize = 256 }, CancellationToken.None);
        Assert.Equal([ModelLoadState.Loading, ModelLoadState.Loaded], states);
        Assert.Equal(model, _router.ActiveModel);

        using var cts = new CancellationTokenSource();
        var pieces = new List<string>();
        // MaxTokens is 200, so the stream would go on well past one piece if it were not
        // cancelled.
        var request = new GenerationRequest(1, [new ChatTurn(MessageRole.User, "Hello there")]) { MaxTokens = 200 };
        await Assert.ThrowsAnyAsync<OperationCanceledException>(async () =>
        {
            await foreach (var piece in _router.GenerateAsync(request, cts.Token))
            {
                pieces.Add(piece);
                // Cancels after the first piece; the next step of the stream must throw.
                cts.Cancel();
            }
        });
        // Exactly one piece arrived before cancellation took effect.
        Assert.Single(pieces);

        var vector = await _router.EmbedAsync("a diary entry", CancellationToken.None);
        Assert.Equal(TinyGgufWriter.EmbeddingLength, vector.Length);
        // The signature combines the model file name with the vector length.
        Assert.Equal($"{TinyGgufWriter.ChatFileName} ({TinyGgufWriter.EmbeddingLength} dimensions)", _router.EmbeddingSignature);

        await _router.UnloadAsync();
        Assert.Equal((ModelLoadState.Unloaded, null), (_router.State, _router.ActiveModel));
    }

    [Fact]
    public async Task Damaged_file_fails_and_the_error_reaches_the_caller()
    {
        var path = Path.Combine(_folder, TinyGgufWriter.ChatFileName);
        var bytes = File.ReadAllBytes(path);
        // Keeps only the first half of the file.
        File.WriteAllBytes(path, bytes[..(bytes.Length / 2)]);
        // The size given matches the truncated file, so only the content is wrong.
        var model = new ModelInfo(TinyGgufWriter.ChatFileName, path, bytes.Length / 2);

        await Assert.ThrowsAnyAsync<Exception>(() => _router.LoadAsync(model, new ModelLoadParams(), CancellationToken.None));
        // The failure also leaves the router in the Failed state.
        Assert.Equal(ModelLoadState.Failed, _router.State);
    }
}
