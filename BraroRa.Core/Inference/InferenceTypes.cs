using BraroRa.Core.Domain;

namespace BraroRa.Core.Inference;

public enum BackendKind
{
    /// <summary>GGUF models run in-process by llama.cpp.</summary>
    Gguf,
}

public enum ModelLoadState
{
    Unloaded,
    Loading,
    Loaded,
    Unloading,
    Failed,
}

/// <summary>How turns are written into the prompt. Auto uses the template the model file carries.</summary>
public enum PromptTemplateFormat
{
    Auto,
    ChatML,
    Llama3,
}

/// <summary>A model file found in a folder.</summary>
public sealed record ModelInfo(string FileName, string FullPath, long SizeBytes);

/// <summary>How a model is loaded: its context window, GPU layers (negative: automatic) and prompt template.</summary>
public sealed record ModelLoadParams
{
    public string? NativeLibraryPath { get; init; }
    public int ContextSize { get; init; } = 4096;
    public int GpuLayerCount { get; init; } = -1;
    public PromptTemplateFormat Template { get; init; }
}

/// <summary>One turn of a conversation as the model is shown it.</summary>
public sealed record ChatTurn(MessageRole Role, string Text);

/// <summary>A reply to stream: the turns so far and the sampling settings.</summary>
public sealed record GenerationRequest(long ConversationId, IReadOnlyList<ChatTurn> Turns)
{
    public float Temperature { get; init; } = 0.7f;
    public float TopP { get; init; } = 0.9f;
    public float RepeatPenalty { get; init; } = 1.1f;
    public int MaxTokens { get; init; } = 1024;
}

/// <summary>The models a folder offers for chat, and a note on the files left out.</summary>
public sealed record ModelCatalog(IReadOnlyList<ModelInfo> Chat, string ExcludedNote);

public static class ModelCatalogBuilder
{
    /// <summary>Embedding-only models cannot chat, so they are left out and named in the note.</summary>
    public static ModelCatalog Build(IReadOnlyList<ModelInfo> models, Func<ModelInfo, bool> isEmbedding)
    {
        var excluded = models.Where(isEmbedding).ToList();
        var chat = models.Except(excluded).ToList();
        var note = excluded.Count == 0
            ? ""
            : $"Not listed (embedding-only models cannot chat): {string.Join(", ", excluded.Select(m => m.FileName))}";
        return new ModelCatalog(chat, note);
    }
}
