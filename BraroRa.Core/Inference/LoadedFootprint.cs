namespace BraroRa.Core.Inference;

/// <summary>
/// What a model brought with it, measured as the difference in free memory around the load.
/// </summary>
/// <remarks>
/// <see cref="GpuBytes"/> is the cost on the GPU side and <see cref="RamBytes"/> the cost in host memory,
/// alongside the GPU and host readings taken before the load.
/// </remarks>
public sealed record LoadedFootprint(GpuDevice? DeviceBeforeLoad, HostMemory? HostBeforeLoad,
    long GpuBytes, long RamBytes);
