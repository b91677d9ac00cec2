namespace BraroRa.Core.Inference;

/// <summary>
/// Folds a model's own reported footprint back into a fresh reading taken after it loaded.
/// </summary>
public static class LoadedModelMemory
{
    private const long BytesPerMiB = 1048576L;

    /// <summary>
    /// The device with its headroom raised by what loading the model is known to have cost —
    /// this model's own bytes. Subtracting them once more from a reading taken afterwards
    /// would count the model twice.
    /// </summary>
    /// <remarks>
    /// The fold only applies when both the current reading and the pre-load reading report a
    /// known budget.
    /// <para>
    /// The raise is applied in whole MiB and clamped against the pre-load reading and the
    /// card's total.
    /// </para>
    /// </remarks>
    public static GpuDevice? Device(GpuDevice? now, LoadedFootprint? loaded)
    {
        if (now is not GpuDevice current || loaded?.GpuBytes is not > 0L)
        {
            return now;
        }
        // Without a pre-load reading that knows its budget, there is nothing to cap the raise
        // against, so the reading passes through unchanged.
        if (!current.BudgetKnown || loaded?.DeviceBeforeLoad is not { BudgetKnown: true } before)
        {
            return now;
        }

        // Clamped to the pre-load reading and to what the card holds: the raised figure never
        // exceeds what was free before the load nor drops below the current reading.
        var raised = (int)Math.Min(loaded!.GpuBytes / BytesPerMiB, int.MaxValue);
        // Example: before = 8000, current = 3000, model = 4500 MiB gives 7500. A 6000 MiB model is
        // capped at 8000, the free figure before the load.
        var freeMiB = (int)Math.Clamp(
            Math.Min(before.FreeMiB, (long)current.FreeMiB + raised),
            current.FreeMiB,
            Math.Max(current.FreeMiB, current.TotalMiB));
        // Only FreeMiB changes; every other field of the current reading is kept.
        var adjusted = current;
        adjusted.FreeMiB = freeMiB;
        return adjusted;
    }

    /// <summary>
    /// The host with its available memory raised by what loading the model is known to have
    /// cost against it: a sample taken after the load reports those bytes missing again.
    /// </summary>
    public static HostMemory? Host(HostMemory? now, LoadedFootprint? loaded)
    {
        if (now is not HostMemory host || loaded?.RamBytes is not > 0L)
        {
            return now;
        }
        // Without a pre-load sample the raise has no upper bound, so the host reading stays as
        // measured.
        if (loaded?.HostBeforeLoad is not HostMemory before)
        {
            return now;
        }

        // Clamped to the pre-load reading and to the host's total, as the device: a raised
        // available figure can never claim more memory than the machine has.
        var availableBytes = Math.Clamp(
            Math.Min(before.AvailableBytes, SaturatingAdd(host.AvailableBytes, loaded!.RamBytes)),
            host.AvailableBytes,
            Math.Max(host.AvailableBytes, host.TotalBytes));
        var adjusted = host;
        adjusted.AvailableBytes = availableBytes;
        return adjusted;
    }

    /// <summary>
    /// b is always positive at the call site, so only overflow toward long.MaxValue needs guarding.
    /// </summary>
    private static long SaturatingAdd(long a, long b) => a <= long.MaxValue - b ? a + b : long.MaxValue;
}
