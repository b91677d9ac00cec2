/*
 * Integrity-check output: how many records were checked, plus each fault's kind, location and
 * detail.
 */
namespace BraroRa.Core.Vault;

public sealed record VaultFault(VaultFaultKind Kind, string Location, string Detail);

public sealed record VaultIntegrityReport(int RecordsChecked, IReadOnlyList<VaultFault> Faults)
{
    /// <summary>
    /// Any fault at all makes the report non-intact.
    /// </summary>
    public bool IsIntact => Faults.Count == 0;
    public static VaultIntegrityReport Intact(int recordsChecked) => new(recordsChecked, Array.Empty<VaultFault>());
}
