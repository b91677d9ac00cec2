namespace BraroRa.Core.Inference;

/// <summary>
/// What is known about one model file: the size of its weights and the shape of its network.
/// </summary>
/// <remarks>
/// Everything optional in here. When <see cref="TotalLayers"/> is unknown there is no layer count
/// to plan against, and the model is reported as running on the CPU.
/// </remarks>
public sealed record GpuFit(
    bool GpuDetected,
    int RecommendedGpuLayers,
    int TotalLayers,
    long ModelBytes = 0,
    ModelShape? Shape = null,
    GpuDevice? Device = null,
    HostMemory? Host = null)
{
    /// <summary>The whole model fits in GPU memory.</summary>
    public bool FitsFully => GpuDetected && TotalLayers > 0 && RecommendedGpuLayers >= TotalLayers;

    /// <summary>
    /// Some layers fit on the GPU and the rest run on the CPU: the useful middle of the range.
    /// </summary>
    public bool Partial => GpuDetected && RecommendedGpuLayers > 0 && RecommendedGpuLayers < TotalLayers;

    /// <summary>
    /// FitsFully is tested before Partial because both need a detected GPU. A detected GPU with
    /// zero recommended layers, or with no known layer count, still reads "CPU only". Example: 20
    /// of 32 layers gives "Partial GPU (20/32)".
    /// </summary>
    public string Summary =>
        GpuDetected switch
        {
            true when FitsFully => "Fits GPU",
            true when Partial => $"Partial GPU ({RecommendedGpuLayers}/{TotalLayers})",
            _ => "CPU only",
        };

    /// <summary>
    /// FitsFully and Partial never both hold. A detected GPU that takes no layers gets the same CPU
    /// text as having no GPU at all.
    /// </summary>
    public string Hint => (GpuDetected, FitsFully, Partial) switch
    {
        (true, true, _) => "This model fits your GPU fully — it'll run fast.",
        (true, false, true) =>
            $"Partial GPU: ~{RecommendedGpuLayers} of {TotalLayers} layers fit; the rest run on CPU, which is slower. " +
            "A smaller file (a lower quant, or a smaller model) puts more of it on the GPU.",
        (true, false, false) => "No GPU offload — this will run on CPU.",
        _ => "No GPU offload — this will run on CPU.",
    };
}
