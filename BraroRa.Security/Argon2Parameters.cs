namespace BraroRa.Security;

/// <summary>The cost of one Argon2id derivation, stored with each passphrase key slot.</summary>
public sealed record Argon2Parameters
{
    public int MemoryKiB { get; init; }
    public int Iterations { get; init; }
    public int Parallelism { get; init; }

    /// <summary>64 MiB, three passes, four lanes.</summary>
    public static Argon2Parameters Default { get; } = new() { MemoryKiB = 65536, Iterations = 3, Parallelism = 4 };
}
