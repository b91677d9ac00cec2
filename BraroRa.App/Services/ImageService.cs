/*
 * Generates images through the module registry and stores them as artifacts in the current vault,
 * but only while that vault is unlocked. Generation runs off the UI thread; storing the image and
 * raising ArtifactsChanged run on the Avalonia UI thread. While the vault is locked, reads return
 * empty or null and Delete does nothing.
 */
namespace BraroRa.App.Services;

using BraroRa.Core.Domain;
using BraroRa.Core.Generation;

public sealed class ImageService : IImageService
{
    private const int DefaultSize = 512;
    private readonly IVaultSessionHost _host;
    private readonly IImageGeneratorRegistry _registry;

    public ImageService(IVaultSessionHost host, IImageGeneratorRegistry registry)
    {
        _host = host;
        _registry = registry;
    }

    /// <summary>
    /// Null when there is no session or it is locked; every member below uses this to detect a
    /// locked vault.
    /// </summary>
    private BraroRa.Core.Repositories.IArtifactRepository? Repo =>
        _host.Current is { IsLocked: false } s ? s.Artifacts : null;

    public IReadOnlyList<ImageModuleDescriptor> Modules => _registry.Modules;
    public ImageModuleDescriptor ActiveModule => _registry.ActiveModule;
    public string ActiveModuleId => _registry.ActiveModuleId;

    public bool SelectModule(string moduleId)
    {
        // The setting saves the registry's current active id even if selection failed, so it stays
        // consistent.
        var ok = _registry.SelectModule(moduleId);
        // Persist into the active vault's settings.
        if (_host.Current is { IsLocked: false } s)
            s.Settings.Save(s.Settings.Get() with { ActiveImageModuleId = _registry.ActiveModuleId });
        return ok;
    }

    public event Action? ArtifactsChanged;

    public async Task<Artifact> GenerateAsync(string prompt, CancellationToken ct)
    {
        var request = new ImageRequest
        {
            Prompt = prompt.Trim(),
            Width = DefaultSize,
            Height = DefaultSize,
        };

        var image = await _registry.GenerateAsync(request, ct).ConfigureAwait(false);

        return await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Checked after the await, since the vault may have locked during generation.
            var repo = Repo ?? throw new InvalidOperationException("The vault is locked.");
            var stored = repo.Add(ArtifactKind.Image, image.Prompt, image.ModuleId,
                image.Width, image.Height, "image/png", image.Png);
            ArtifactsChanged?.Invoke();
            return stored;
        });
    }

    public IReadOnlyList<Artifact> GetAll() => Repo?.GetAll() ?? Array.Empty<Artifact>();

    public byte[]? GetBytes(long id) => Repo?.GetBytes(id);

    public void Delete(long id)
    {
        var repo = Repo;
        if (repo is null) return;
        repo.Delete(id);
        ArtifactsChanged?.Invoke();
    }
}
