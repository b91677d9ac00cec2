namespace BraroRa.Core.Inference;

/// <summary>
/// GUI-facing metadata for an inference runtime.
/// </summary>
public sealed record InferenceBackendDescriptor(
    string Id,
    string DisplayName,
    string Description,
    BackendKind Kind,
    bool IsAvailable);
