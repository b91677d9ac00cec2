using System;
using BraroRa.Core.Text;

namespace BraroRa.Core.Inference;

/// <summary>
/// Where one model's weights live: which part of the GPU-to-CPU slider it lands on, in bytes on each side.
/// </summary>
/// <remarks>
/// <b>Why this is not "model size".</b> A model file is only its weights. Once it is loaded there is
/// also the KV cache (memory that grows with the context window), the compute buffers, and mmap slack.
/// Sizing against the file size alone gives answers that are confidently wrong.
/// </remarks>
public readonly record struct MemorySplit(
    int LayerCount,
    int LayersOnGpu,
    long GpuBytes,
    long RamBytes,
    long KvCacheBytes,
    long? VramBudgetBytes)
{

    /// <summary>Layers whose weights stay in host memory and are computed there. 0 means full GPU offload.</summary>
    public int LayersOnCpu => Math.Max(0, LayerCount - LayersOnGpu);

    /// <summary>Bytes on the GPU side plus bytes on the host side.</summary>
    public long TotalBytes => GpuBytes + RamBytes;

    /// <summary>Fraction of the model's layers on the GPU. 0.0 for an empty split.</summary>
    public double GpuFraction => LayerCount <= 0 ? 0.0 : (double)LayersOnGpu / LayerCount;

    /// <summary>
    /// How far the GPU side exceeds the VRAM budget, in bytes; 0 when it fits, or
    /// when <see cref="VramBudgetBytes"/> is unknown.
    /// </summary>
    public long OverBudgetBytes
        => VramBudgetBytes is { } budget && GpuBytes > budget ? GpuBytes - budget : 0;

    /// <summary>The GPU side exceeds the VRAM budget.</summary>
    public bool OverBudget => OverBudgetBytes > 0;

    /// <summary>
    /// A split is empty when there is no layer count, or when both sides together hold zero or
    /// fewer bytes. So a split with layers but nothing measured on either side is empty too.
    /// Example: 32 layers with 0 GPU bytes and 0 RAM bytes is empty. The other members still return
    /// numbers for such a split, such as 32 LayersOnCpu.
    /// </summary>
    public bool IsEmpty => LayerCount <= 0 || TotalBytes <= 0;

    /// <summary>
    /// The RAM line exactly as a model card states it, e.g. "1.1 GB (13 of 13 layers on the CPU)".
    /// </summary>
    /// <remarks>
    /// RAM is where the honest cost hides, so calling it out is deliberate.
    /// </remarks>
    public string DescribeRam()
        => LayersOnCpu > 0
            ? $"{ByteSize.Describe(RamBytes)} ({LayersOnCpu} of {LayerCount} layers on the CPU)"
            : $"{ByteSize.Describe(RamBytes)} (nothing on the CPU)";
}
