/*
 * Pairs an UnlockMode value with display text; record equality compares both.
 */
using BraroRa.Core.Vault;

namespace BraroRa.App.ViewModels;

public sealed record UnlockModeOption(UnlockMode Mode, string Display);
