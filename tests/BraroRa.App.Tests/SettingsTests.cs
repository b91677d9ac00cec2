/*
 * Drives the settings view model as the screen would: the tests set its bound properties, run its
 * commands and read back the status texts, then check the vault session or the file on disk. The
 * view model is created through ActivatorUtilities with a file-picker double that answers every
 * pick with one path. Where a change must persist, the vault is locked and reopened. The
 * unlock-mode test points the native security-key library at a secret file through the process
 * environment, and the split meter test needs no vault.
 */
using System.Runtime.InteropServices;
using Avalonia.Headless.XUnit;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using BraroRa.App.Services;
using BraroRa.App.ViewModels;
using BraroRa.Core.Domain;
using BraroRa.Core.Inference;
using BraroRa.Core.Vault;

namespace BraroRa.App.Tests;

/// <summary>
/// The settings screen through the real SettingsViewModel on a real vault. Key changes use the
/// stand-in key of stubs/fido2 (LD_LIBRARY_PATH=stubs/fido2/out).
/// </summary>
public sealed class SettingsTests : VaultTestBase
{
    /// <summary>
    /// Every file pick the view model makes returns the Path set here; it stays null until a test
    /// sets it.
    /// </summary>
    private readonly PickedPaths _dialogs = new();

    /// <summary>
    /// Native setenv writes the environment that native libraries read; on Unix, .NET's
    /// Environment.SetEnvironmentVariable changes only the runtime's own copy.
    /// </summary>
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetEnv(string name, string value, int overwrite);

    [AvaloniaFact]
    public async Task Passphrase_change_refuses_a_wrong_current_one_and_the_new_one_opens_the_vault()
    {
        using var settings = Settings();
        (settings.CurrentPassphrase, settings.NewPassphrase, settings.ConfirmNewPassphrase) = ("not it", "brand new words", "brand new words");
        // The first attempt uses a wrong current passphrase and must leave the vault unchanged.
        await settings.ChangePassphraseCommand.ExecuteAsync(null);
        Assert.Equal("The current passphrase is incorrect, or the key was not recognized.", settings.Message);
        // Only the current passphrase is corrected; the new and confirm fields keep their values
        // from the first attempt.
        settings.CurrentPassphrase = Passphrase;
        await settings.ChangePassphraseCommand.ExecuteAsync(null);
        Assert.Equal("Passphrase changed.", settings.Message);

        _host.Lock();
        // Opening with the new passphrase after a lock proves the change reached the file; a
        // refusal would throw and fail the test.
        Manager.OpenVault(VaultPath, VaultFactors.FromPassphrase("brand new words".ToCharArray())).Dispose();
    }

    [AvaloniaFact]
    public async Task Unlock_mode_goes_key_only_with_a_backup_then_both_then_passphrase()
    {
        // The key's device secret lives in the test folder and is replaced if already set.
        SetEnv("BRARORA_FIDO2_STUB_SECRET", Path.Combine(_folder, "device.key"), 1);
        using var settings = Settings();

        await Change(settings, UnlockMode.HardwareKey, backup: true);
        // Key-only mode with a backup passphrase reports both factors as usable, and exactly one
        // key is enrolled.
        Assert.Equal((new VaultUnlockRequirements(UnlockMode.HardwareKey, true, true), 1), (Session.UnlockRequirements, Session.HardwareKeys.Count));
        Assert.StartsWith("Changed. Your security key opens this vault. A backup passphrase", settings.Message);
        await Change(settings, UnlockMode.PassphraseAndHardwareKey);
        Assert.Equal(UnlockMode.PassphraseAndHardwareKey, Session.UnlockRequirements.Mode);
        await Change(settings, UnlockMode.Passphrase);
        // Going back to passphrase-only leaves no keys enrolled.
        Assert.Equal((UnlockMode.Passphrase, 0), (Session.UnlockRequirements.Mode, Session.HardwareKeys.Count));

        _host.Lock();
        // After the round trip, the original passphrase still opens the vault.
        Manager.OpenVault(VaultPath, VaultFactors.FromPassphrase(Passphrase.ToCharArray())).Dispose();
    }

    [AvaloniaFact]
    public async Task Backup_opens_and_verify_finds_a_damaged_record_in_it()
    {
        var day = Session.Conversations.Create("Day one", null, null);
        Session.Conversations.AddMessage(day.Id, MessageRole.User, "Dear diary");
        // Both the backup command and the reopen below use this path.
        _dialogs.Path = Path.Combine(_folder, "backup.vault");
        using (var settings = Settings())
        {
            await settings.BackUpNowCommand.ExecuteAsync(null);
            Assert.StartsWith("Backed up", settings.BackupStatus);
            await settings.VerifyIntegrityCommand.ExecuteAsync(null);
            // The backup command leaves the live vault fully intact, whatever the entry count is.
            Assert.Matches("^All [0-9]+ entries are intact.$", settings.IntegrityStatus);
        }

        // Pooling=False closes the file when the connection is disposed, so no pooled handle stays
        // open when the backup is reopened.
        using (var file = new SqliteConnection($"Data Source={_dialogs.Path};Pooling=False"))
        {
            file.Open();
            using var damage = file.CreateCommand();
            // Overwrites the ciphertext of every message with 48 zero bytes; only one message
            // exists, so one entry is damaged.
            damage.CommandText = "UPDATE messages SET data_enc = zeroblob(48)";
            damage.ExecuteNonQuery();
        }
        // The session now holds the backup file, not the diary vault.
        Reopen(_dialogs.Path);
        using var backup = Settings();
        await backup.VerifyIntegrityCommand.ExecuteAsync(null);
        Assert.StartsWith("1 entry has been damaged", backup.IntegrityStatus);
    }

    [AvaloniaFact]
    public void Idle_minutes_and_a_memory_switch_are_kept_in_the_vault()
    {
        // The view model is disposed right after the two properties are set, so the values must
        // already be saved by their setters.
        using (var settings = Settings())
            (settings.IdleMinutes, settings.AutoRememberFacts) = (7, false);
        // The session host picks up the new idle timeout at once, without a reopen.
        Assert.Equal(TimeSpan.FromMinutes(7), _host.IdleTimeout);

        // Reopening the same file proves both values were stored in the vault.
        Reopen(VaultPath);
        using var reopened = Settings();
        Assert.Equal((7, false), (Session.Settings.Get().IdleTimeoutMinutes, reopened.AutoRememberFacts));
    }

    [Fact]
    public void Split_meter_moves_with_the_gpu_layers_and_warns_past_the_card()
    {
        var fit = new GpuFit(true, 8, 32, 4L << 30, new ModelShape(32, 4096, 32, 8),
            new GpuDevice(4096, 3072, true), new HostMemory(16L << 30, 8L << 30));
        // The meter's bar widths together fill 300 units in every state checked below.
        var split = new ModelSplitMeter();
        split.Refresh(fit, 4096, autoGpu: true, 0);
        // In auto mode the slider maximum is 32, the two bars sum to 300 and no over-budget note
        // is shown.
        Assert.Equal((32, 300d, null), (split.GpuLayerMaximum, split.GpuBarWidth + split.CpuBarWidth, split.OverBudgetNote));
        // The GPU bar width under the automatic split is kept to compare with the manual one
        // below.
        var eight = split.GpuBarWidth;

        // Manual mode with all 32 layers puts the full width on the GPU bar and shows the
        // over-budget note.
        split.Update(4096, autoGpu: false, 32);
        Assert.Equal((300d, 0d, null), (split.GpuBarWidth, split.CpuBarWidth, split.RamLine));
        // The automatic split gave each side part of the width, unlike the all-GPU case.
        Assert.InRange(eight, 1, 299);
        Assert.NotNull(split.OverBudgetNote);
    }

    /// <summary>
    /// Passes the picker double as the dialog service; ActivatorUtilities resolves every other
    /// constructor argument from the provider.
    /// </summary>
    private SettingsViewModel Settings() => ActivatorUtilities.CreateInstance<SettingsViewModel>(_services, (IDialogService)_dialogs);

    private async Task Change(SettingsViewModel settings, UnlockMode target, bool backup = false)
    {
        settings.SelectedUnlockTarget = settings.UnlockTargets.Single(t => t.Mode == target);
        settings.KeepPassphraseAsBackup = backup;
        settings.UnlockChangeCurrentPassphrase = Passphrase;
        settings.AcknowledgedUnlockChange = true;
        // A null blocker means the view model accepts these inputs; checking it first shows why a
        // change is refused instead of failing later.
        Assert.Null(settings.UnlockChangeBlocker);
        await settings.ChangeUnlockModeCommand.ExecuteAsync(null);
    }
}
