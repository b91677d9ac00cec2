using BraroRa.Core.Inference;

namespace BraroRa.Inference;

/// <summary>One engine the router can pass calls to, with what the screens show of it.</summary>
public sealed record BackendEntry(InferenceBackendDescriptor Descriptor, IInferenceService Service);
