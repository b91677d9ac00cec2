using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using BraroRa.App.Services;
using BraroRa.Core.Inference;
using BraroRa.Core.Vault;
using BraroRa.Stubs.TinyGguf;

namespace BraroRa.App.Tests;

/// <summary>
/// The App's own registration with a new passphrase vault, diary.vault, open in a temp folder; the
/// chat, settings and memory tests start from it, and each test's folder is removed after it.
/// </summary>
public abstract class VaultTestBase : IDisposable
{
    protected const string Passphrase = "vault tests passphrase";
    protected readonly string _folder = Directory.CreateTempSubdirectory("braro-app-").FullName;
    protected readonly ServiceProvider _services = App.ConfigureServices();
    protected readonly IVaultSessionHost _host;

    protected VaultTestBase()
    {
        _host = _services.GetRequiredService<IVaultSessionHost>();
        _host.SetSession(NewVault("diary"));
    }

    protected string VaultPath => Path.Combine(_folder, "diary.vault");
    protected IVaultSession Session => _host.Current!;
    protected IVaultManager Manager => _services.GetRequiredService<IVaultManager>();
    protected IInferenceRouter Engine => _services.GetRequiredService<IInferenceRouter>();

    public void Dispose()
    {
        Engine.UnloadAsync().Wait();
        _host.Lock();
        _services.Dispose();
        Directory.Delete(_folder, true);
    }

    protected IVaultSession NewVault(string name) =>
        Manager.CreateVault(Path.Combine(_folder, name + ".vault"),
            new VaultCreateOptions { Mode = UnlockMode.Passphrase, Passphrase = Passphrase.ToCharArray() });

    /// <summary>Locks the open vault and opens the one at <paramref name="path"/> in its place.</summary>
    protected void Reopen(string path)
    {
        _host.Lock();
        _host.SetSession(Manager.OpenVault(path, VaultFactors.FromPassphrase(Passphrase.ToCharArray())));
    }

    /// <summary>Loads the tiny chat model of stubs/TinyGguf into the App's engine.</summary>
    protected async Task LoadTinyModel(int contextSize)
    {
        var (path, _) = TinyGgufWriter.WriteModels(_folder);
        await Engine.LoadAsync(new ModelInfo(TinyGgufWriter.ChatFileName, path, new FileInfo(path).Length),
            new ModelLoadParams { ContextSize = contextSize }, CancellationToken.None);
    }

    /// <summary>Lets the dispatcher run until the condition holds, for up to 30 s.</summary>
    protected static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 600 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        Assert.True(done());
    }
}

/// <summary>Answers every file picker with one chosen path, as a person picking it would.</summary>
internal sealed class PickedPaths : IDialogService
{
    public string? Path { get; set; }
    public char[]? PromptForHardwareKeyPin(HardwareKeyPinRequest request) => null;
    public Task<string?> PickNewVaultPathAsync(string suggestedBaseName) => Task.FromResult(Path);
    public Task<string?> PickExistingVaultPathAsync() => Task.FromResult(Path);
    public Task<string?> PickFolderAsync(string title) => Task.FromResult(Path);
    public Task<string?> PickArchiveSavePathAsync(string suggestedBaseName) => Task.FromResult(Path);
    public Task<string?> PickArchiveOpenPathAsync() => Task.FromResult(Path);
    public Task<string?> PickBackupSavePathAsync(string suggestedBaseName) => Task.FromResult(Path);
}
