using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BraroRa.App.ViewModels;
using BraroRa.Core.Inference;
using BraroRa.Core.Settings;
using BraroRa.Core.Vault;

namespace BraroRa.App.Services;

/// <summary>
/// App-side composition over the inference facade: folder listing -> chat-only
/// <see cref="ModelOption"/>s with a GPU fit verdict, plus per-model settings writes
/// through the vault session when one is open (a locked host turns those into no-ops).
/// </summary>
public sealed class ModelSetupService : IModelSetupService
{
    private readonly IInferenceRouter _engine;
    private readonly IVaultSessionHost _host;

    public ModelSetupService(IInferenceRouter engine, IVaultSessionHost host)
    {
        _engine = engine;
        _host = host;
    }

    public ModelListing List(string folder)
    {
        // A blank or whitespace folder yields the empty listing without asking the engine to scan
        // anything.
        if (string.IsNullOrWhiteSpace(folder)) return ModelListing.Empty;

        // Embedding models are split out here so only chat models become options; the excluded
        // note travels with the listing.
        var catalog = ModelCatalogBuilder.Build(_engine.ListModels(folder), _engine.IsEmbeddingModel);
        return new ModelListing(
            catalog.Chat.Select(m => new ModelOption(m, _engine.EstimateGpuFit(m))).ToList(),
            catalog.ExcludedNote);
    }

    public void RememberFolder(string folder) => Update(s => s.WithModelFolder(folder));

    public async Task LoadAndPersistAsync(ModelOption option, CancellationToken ct)
    {
        // Loading needs an open, unlocked session because the load parameters come from that
        // vault's per-model profile.
        if (_host.Current is not { IsLocked: false } session)
            throw new InvalidOperationException("No vault is open.");

        var model = option.Model;
        var current = session.Settings.Get();
        // The model is loaded before anything is saved, so a failed or cancelled load leaves the
        // remembered model unchanged.
        await _engine.LoadAsync(model, current.ProfileFor(model.FileName).ToLoadParams(current.CustomNativeLibraryPath), ct);

        Update(s =>
        {
            // The profile is re-read inside the update so the saved size and active model apply to
            // the settings current at write time.
            return s.WithProfile(s.ProfileFor(model.FileName) with { FileSizeBytes = model.SizeBytes })
                with { ActiveModelFileName = model.FileName };
        });
    }

    /// <summary>
    /// Read-modify-write of the vault settings; a no-op when no unlocked session is open.
    /// </summary>
    private void Update(System.Func<VaultSettings, VaultSettings> mutate)
    {
        if (_host.Current is not { IsLocked: false } session) return;
        session.Settings.Save(mutate(session.Settings.Get()));
    }
}
