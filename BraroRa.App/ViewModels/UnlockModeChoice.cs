using BraroRa.Core.Vault;

namespace BraroRa.App.ViewModels;

/// <summary>
/// One way to unlock, with its title and description.
/// </summary>
public sealed record UnlockModeChoice(UnlockMode Mode, string Title, string Description);
