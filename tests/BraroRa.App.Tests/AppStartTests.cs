/*
 * Drives the vault entry screens through the App's own service registration, against real vault
 * files in fresh temp folders, and checks which view model navigation lands on after each step.
 * The tests build their provider with App.ConfigureServices, except the last, which starts a
 * second App with a desktop lifetime. NewVault creates a passphrase vault with the shared Secret.
 * TinyModels writes the tiny GGUF pair that the model chooser scans. Until polls a condition every
 * 20 ms, so timers and posted work can run between checks.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using BraroRa.App.Services;
using BraroRa.App.ViewModels;
using BraroRa.App.Views;
using BraroRa.Core.Domain;
using BraroRa.Core.Inference;
using BraroRa.Core.Vault;
using BraroRa.Stubs.TinyGguf;

namespace BraroRa.App.Tests;

/// <summary>The vault screens through the App's own registration, on real vaults in temp folders.</summary>
public class AppStartTests
{
    /// <summary>
    /// Long enough to pass the 8-character minimum shown by the create screen's blocker; every
    /// vault in these tests is created and opened with it.
    /// </summary>
    private const string Secret = "a long enough passphrase";

    [AvaloniaFact]
    public async Task CreateThenChooseModelReachesTheDiary()
    {
        var dir = TempDir();
        using var sp = App.ConfigureServices();
        var nav = sp.GetRequiredService<INavigationService>();
        // The welcome screen's create command should move navigation to the create form, which the
        // next assertion checks.
        nav.NavigateTo<WelcomeViewModel>();
        ((WelcomeViewModel)nav.CurrentViewModel!).CreateVaultCommand.Execute(null);

        var create = Assert.IsType<CreateVaultViewModel>(nav.CurrentViewModel);
        create.FilePath = Path.Combine(dir, "diary.vault");
        create.AcknowledgedNoRecovery = true;
        // Blockers are checked one at a time: with the path and acknowledgement set, "short" (5
        // characters) fails the length rule; once the length passes, the still-empty confirm field
        // gives the mismatch message.
        create.Passphrase = "short";
        Assert.Equal("The passphrase needs at least 8 characters.", create.Blocker);
        create.Passphrase = Secret;
        Assert.Equal("The two passphrases are different.", create.Blocker);
        create.ConfirmPassphrase = Secret;
        // Creating the vault opens a session and moves on to the model chooser marked as first
        // run.
        await create.CreateCommand.ExecuteAsync(null);

        Assert.True(Assert.IsType<ChooseModelViewModel>(nav.CurrentViewModel).IsFirstRun);
        // The folder picker's answer, given the way the screen reads it back: the vault's model folder.
        var session = sp.GetRequiredService<IVaultSessionHost>().Current!;
        session.Settings.Save(session.Settings.Get().WithModelFolder(TinyModels(dir)));
        // The chooser's folder scan runs asynchronously, so the test waits for IsBusy to clear
        // before reading its lists.
        var choose = sp.GetRequiredService<ChooseModelViewModel>();
        await Until(() => !choose.IsBusy);
        // Only the LLaMA chat file is offered; the BERT file is named in the exclusion note
        // instead.
        Assert.Equal("tiny-chat.gguf", Assert.Single(choose.Models).FileName);
        Assert.Contains("tiny-embedding.gguf", choose.ExcludedModelNote);
        // Using the model loads it through the inference router, records it as the active model
        // and moves navigation to the diary.
        await choose.UseModelCommand.ExecuteAsync(null);

        Assert.IsType<UnlockedViewModel>(nav.CurrentViewModel);
        Assert.Equal(ModelLoadState.Loaded, sp.GetRequiredService<IInferenceRouter>().State);
        Assert.Equal("tiny-chat.gguf", session.Settings.Get().ActiveModelFileName);
        // Locked so the session does not stay open past the test.
        sp.GetRequiredService<IVaultSessionHost>().Lock();
    }

    [AvaloniaFact]
    public async Task OpenSaysWhenThePassphraseIsWrongAndOpensWithTheRightOne()
    {
        var path = Path.Combine(TempDir(), "diary.vault");
        using var sp = App.ConfigureServices();
        // Created and locked at once, so the open screen has to unlock it from the file.
        NewVault(sp, path).Lock();
        var host = sp.GetRequiredService<IVaultSessionHost>();
        var open = sp.GetRequiredService<OpenVaultViewModel>();
        open.Select(path);
        Assert.True(open.NeedsPassphrase);

        open.Passphrase = "not the passphrase";
        // A wrong passphrase only sets the error message and leaves the host closed, so the same
        // view model can retry.
        await open.UnlockCommand.ExecuteAsync(null);
        Assert.Equal("That passphrase is not right for this vault.", open.ErrorMessage);
        Assert.False(host.IsOpen);

        open.Passphrase = Secret;
        await open.UnlockCommand.ExecuteAsync(null);
        Assert.True(host.IsOpen);
        // A new vault has no model yet, so the router asks for one.
        Assert.IsType<ChooseModelViewModel>(sp.GetRequiredService<INavigationService>().CurrentViewModel);
        host.Lock();
    }

    [AvaloniaFact]
    public void OpenSaysWhenTheFileIsMissing()
    {
        using var sp = App.ConfigureServices();
        var open = sp.GetRequiredService<OpenVaultViewModel>();
        // This file is never written, so Select reports it missing and the unlock command stays
        // disabled.
        open.Select(Path.Combine(TempDir(), "gone.vault"));
        Assert.StartsWith("The vault file isn't there any more.", open.ErrorMessage);
        Assert.False(open.UnlockCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public void RouterPicksAssignMemoriesThenTheDiaryThenWelcomeOnceLocked()
    {
        using var sp = App.ConfigureServices();
        var host = sp.GetRequiredService<IVaultSessionHost>();
        var nav = sp.GetRequiredService<INavigationService>();
        var router = sp.GetRequiredService<IVaultEntryRouter>();
        // The session is created but not yet given to the host; SetSession below installs it
        // before the router runs.
        var session = NewVault(sp, Path.Combine(TempDir(), "diary.vault"));
        // An active model name keeps the router from stopping at the model chooser, so the later
        // checks see the memory and diary steps.
        session.Settings.Save(session.Settings.Get() with { ActiveModelFileName = "elsewhere.gguf" });
        // This pre-existing memory is what sends Continue to the assign screen; deleting it below
        // lets the router pass on to the diary.
        var memory = session.Memories.Add(MemoryKind.Manual, "from before scoping", null, false);
        host.SetSession(session);

        router.Continue();
        Assert.IsType<AssignMemoriesViewModel>(nav.CurrentViewModel);
        session.Memories.Delete(memory.Id);
        router.Continue();
        Assert.IsType<UnlockedViewModel>(nav.CurrentViewModel);
        host.Lock();
        // With no session open, the same router call goes to the welcome screen.
        router.Continue();
        Assert.IsType<WelcomeViewModel>(nav.CurrentViewModel);
    }

    /// <summary>The real start (splash, then the main window); then each kind of lock lands on the welcome notice.</summary>
    [AvaloniaFact]
    public async Task StartShowsWelcomeAndEveryLockReturnsThereWithItsNotice()
    {
        var dir = TempDir();
        // The crash log of the unhandled failure below goes to this temp folder.
        Environment.SetEnvironmentVariable("BRARORA_PORTABLE", "1");
        // Portable mode rooted in this test's folder puts the crash log where the final
        // File.Exists check looks.
        Environment.SetEnvironmentVariable("BRARORA_PORTABLE_DIR", dir);
        // A second App, given the desktop lifetime the headless one lacks, runs the real start.
        var desktop = new ClassicDesktopStyleApplicationLifetime();
        var app = new App { ApplicationLifetime = desktop };
        // Runs the real start hook; the poll below waits for the main window to replace the
        // splash.
        app.OnFrameworkInitializationCompleted();
        await Until(() => desktop.MainWindow is MainWindow);
        var sp = app.Services!;
        // Cast to the concrete host to reach IdleTimeout, ResetIdleTimer, ProbeOverride and
        // CheckDriveOnce, which the lock cases below drive.
        var host = (VaultSessionHost)sp.GetRequiredService<IVaultSessionHost>();
        var nav = sp.GetRequiredService<INavigationService>();
        Assert.Equal(AppInfo.VersionDisplay, Assert.IsType<WelcomeViewModel>(nav.CurrentViewModel).VersionDisplay);
        var path = Path.Combine(dir, "diary.vault");
        NewVault(sp, path).Lock();

        // Each case reopens the vault, because the case before it ended locked, and first
        // navigates to onboarding, so that reaching welcome shows the lock itself navigated there.
        async Task<string?> LockedNotice(Action lockIt)
        {
            host.SetSession(sp.GetRequiredService<IVaultManager>().OpenVault(path, VaultFactors.FromPassphrase(Secret.ToCharArray())));
            nav.NavigateTo(sp.GetRequiredService<OnboardingViewModel>());
            lockIt();
            await Until(() => !host.IsOpen && nav.CurrentViewModel is WelcomeViewModel);
            // The crash handler posts its welcome after the lock's own: read the notice once both have run.
            Dispatcher.UIThread.RunJobs();
            return ((WelcomeViewModel)nav.CurrentViewModel!).Notice;
        }

        // Ctrl+L on the main window is a plain lock, so it leaves no notice.
        Assert.Null(await LockedNotice(() => desktop.MainWindow!.KeyPressQwerty(PhysicalKey.L, RawInputModifiers.Control)));
        Assert.Equal("Locked after a spell of inactivity.", await LockedNotice(() =>
        {
            // A 1 ms timeout plus a timer reset make the idle lock fire almost at once.
            host.IdleTimeout = TimeSpan.FromMilliseconds(1);
            host.ResetIdleTimer();
        }));
        // Restored so the idle timer cannot lock the later cases early.
        host.IdleTimeout = TimeSpan.FromMinutes(5);
        Assert.StartsWith("The vault's drive is no longer available", await LockedNotice(() =>
        {
            // With the probe always answering false, two drive checks lead to the drive-loss lock.
            host.ProbeOverride = _ => false;
            host.CheckDriveOnce();
            host.CheckDriveOnce();
        }));
        // Cleared so later drive checks use the real probe again.
        host.ProbeOverride = null;
        // An exception thrown from posted UI work goes unhandled; the crash handler locks with its
        // own notice and writes its log into the portable folder.
        Assert.StartsWith("Something went wrong", await LockedNotice(() =>
            Dispatcher.UIThread.Post(() => throw new InvalidOperationException("a failure nobody caught"))));
        Assert.True(File.Exists(Path.Combine(dir, CrashLog.FileName)));
    }

    /// <summary>
    /// Creates a passphrase-mode vault and returns its open session; callers lock it or hand it to
    /// the host.
    /// </summary>
    private static IVaultSession NewVault(IServiceProvider sp, string path) =>
        sp.GetRequiredService<IVaultManager>().CreateVault(path,
            new VaultCreateOptions { Mode = UnlockMode.Passphrase, Passphrase = Secret.ToCharArray() });

    /// <summary>
    /// Writes the tiny chat and embedding files into a models subfolder and returns that folder for
    /// the settings.
    /// </summary>
    private static string TinyModels(string dir)
    {
        var folder = Path.Combine(dir, "models");
        TinyGgufWriter.WriteModels(folder);
        return folder;
    }

    /// <summary>
    /// A new, uniquely named folder under the system temp path on every call, so vault files from
    /// different tests never share a folder.
    /// </summary>
    private static string TempDir() => Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "brarora-app-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Lets the dispatcher run (timers, posted work) until the condition holds, for up to 10 s.</summary>
    private static async Task Until(Func<bool> done)
    {
        // 500 tries 20 ms apart make the 10 s limit; the closing assertion turns a timeout into a
        // test failure.
        for (var i = 0; i < 500 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }
}
