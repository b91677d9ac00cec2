namespace BraroRa.Core.Inference;

/// <summary>Pure memory arithmetic for layer placement: one candidate's footprint and budget.</summary>
public static class MemoryEstimate
{
    private const long GpuOverheadBytes = 268435456L;

    private const int HeadroomMiB = 1024;

    /// <summary>One candidate's footprint: what <paramref name="layersOnGpu"/> costs and what the split is.</summary>
    public static MemorySplit Estimate(
        long modelBytes, ModelShape shape, int contextTokens, int layersOnGpu, GpuDevice? device)
    {
        var blocks = shape.BlockCount;
        if (blocks <= 0 || modelBytes <= 0)
        {
            // A shape without blocks or a model without bytes costs nothing anywhere, but the
            // card's budget is still reported.
            return new MemorySplit(Math.Max(0, blocks), 0, 0, 0, 0, VramBudget(device));
        }

        // Out-of-range layer requests are pinned to 0 through blocks, so the host count never goes
        // negative.
        var gpu = Math.Clamp(layersOnGpu, 0, blocks);
        var onHost = blocks - gpu;
        // Floating-point division keeps the remainder. 1000 bytes over 3 blocks is 333.3 each, not
        // 333.
        var weightPerBlock = (double)modelBytes / blocks;
        var kvBytes = shape.KvCacheBytes(contextTokens);
        var kvPerBlock = (double)kvBytes / blocks;

        // Buffers and the compute graph have no index and never travel with a layer.
        var gpuBytes = gpu == 0 ? 0 : (long)(gpu * (weightPerBlock + kvPerBlock)) + GpuOverheadBytes;
        // Host layers carry no fixed overhead; it is added only once at least one layer is on the
        // card.
        var hostBytes = (long)(onHost * (weightPerBlock + kvPerBlock));
        return new MemorySplit(blocks, gpu, gpuBytes, hostBytes, kvBytes, VramBudget(device));
    }

    /// <summary>What a card can commit to the model: free memory less working headroom, or null when unmeasured.</summary>
    public static long? VramBudget(GpuDevice? device)
    {
        if (device is not GpuDevice gpu)
        {
            return null;
        }

        // A device that measures its own headroom is asked, not assumed.
        var usableMiB = gpu.BudgetKnown ? gpu.FreeMiB : gpu.FreeMiB - HeadroomMiB;
        // An unmeasured card with 6000 MiB free yields 4976 MiB. A budget of zero or less returns
        // null, the same as no device at all.
        return usableMiB > 0 ? (long)usableMiB * 1024 * 1024 : null;
    }
}
