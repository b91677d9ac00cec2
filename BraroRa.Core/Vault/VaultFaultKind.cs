namespace BraroRa.Core.Vault;

/// <summary>
/// Where an integrity fault was found.
/// </summary>
public enum VaultFaultKind
{
    /// <summary>The outer container.</summary>
    Container,
    /// <summary>The header.</summary>
    Header,
    /// <summary>A single record.</summary>
    Record,
}
