namespace BraroRa.Core.Text;

public static class ByteSize
{
    private const double Kib = 1024d;
    private const double Mib = 1024d * 1024d;
    private const double Gib = 1024d * 1024d * 1024d;

    /// <summary>
    /// Renders a byte count using binary multiples (GB = 1024^3, MB = 1024^2, KB = 1024),
    /// e.g. "~2.9 GB".
    /// </summary>
    public static string Describe(long bytes)
    {
        // Negative counts render as "0 B".
        if (bytes < 0) bytes = 0;
        // Only the GB tier keeps a decimal: 3,113,851,290 bytes gives "2.9 GB", but 1,572,864
        // bytes (1.5 MiB) gives "2 MB".
        return bytes switch
        {
            >= (long)Gib => $"{bytes / Gib:0.0} GB",
            >= (long)Mib => $"{bytes / Mib:0} MB",
            >= (long)Kib => $"{bytes / Kib:0} KB",
            _ => $"{bytes} B",
        };
    }

    /// <summary>
    /// The input is in mebibytes, so 512 renders as "512 MB".
    /// </summary>
    public static string DescribeMiB(long mib) => Describe(mib * 1024L * 1024L);
}
