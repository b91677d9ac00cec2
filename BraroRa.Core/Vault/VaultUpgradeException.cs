/*
 * Exception carrying a message and, optionally, the underlying exception that caused it.
 */
namespace BraroRa.Core.Vault;

public sealed class VaultUpgradeException(string message, Exception? inner = null) : Exception(message, inner);
