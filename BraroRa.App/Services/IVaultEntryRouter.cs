namespace BraroRa.App.Services;

/// <summary>
/// Routes the user forward once the open vault's prerequisites are met.
/// </summary>
public interface IVaultEntryRouter
{
    /// <summary>
    /// Takes no arguments; the router picks the destination itself.
    /// </summary>
    void Continue();
}
