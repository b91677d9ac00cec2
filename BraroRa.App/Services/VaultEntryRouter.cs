using BraroRa.App.ViewModels;

namespace BraroRa.App.Services;

/// <summary>
/// Where an opened vault goes next: choosing a model while it has none, assigning memories that
/// have no conversation, otherwise the diary (whose view model loads the chosen model).
/// </summary>
public sealed class VaultEntryRouter : IVaultEntryRouter
{
    private readonly INavigationService _navigation;
    private readonly IVaultSessionHost _host;
    private readonly IMemoryService _memory;
    private readonly Func<ChooseModelViewModel> _chooseModel;

    public VaultEntryRouter(INavigationService navigation, IVaultSessionHost host, IMemoryService memory,
        Func<ChooseModelViewModel> chooseModel)
    {
        _navigation = navigation;
        _host = host;
        _memory = memory;
        _chooseModel = chooseModel;
    }

    public void Continue()
    {
        // A vault that locked on the way has nothing to continue to.
        if (_host.Current is not { IsLocked: false } session)
            _navigation.NavigateTo<WelcomeViewModel>();
        else if (session.Settings.Get().NeedsModelChoice)
            _navigation.NavigateTo(_chooseModel());
        else if (_memory.CountUnassignedMemories() > 0)
            _navigation.NavigateTo<AssignMemoriesViewModel>();
        else
            _navigation.NavigateTo<UnlockedViewModel>();
    }
}
