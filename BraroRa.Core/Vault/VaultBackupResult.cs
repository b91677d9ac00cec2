/*
 * Carries a backup's written path, byte size and integrity-check report.
 */
namespace BraroRa.Core.Vault;

public sealed record VaultBackupResult(string Path, long Bytes, VaultIntegrityReport Verification);
