/*
 * Runs the memory screen's view model over the registered memory service and a real vault, with
 * PickedPaths answering file dialogs. The first test adds, searches, edits, shares and deletes
 * pinned memories and checks the store after the changes. The second exports from one vault and
 * imports into a fresh one. It covers a mismatched confirmation, a wrong passphrase and a repeat
 * import that skips duplicates.
 */
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using BraroRa.App.Services;
using BraroRa.App.ViewModels;

namespace BraroRa.App.Tests;

/// <summary>The memory screen through the real MemoryViewModel on real vaults in a temp folder.</summary>
public sealed class MemoryScreenTests : VaultTestBase
{
    /// <summary>
    /// Shared by every screen a test builds, so setting Path once answers the file choice for both
    /// export and import.
    /// </summary>
    private readonly PickedPaths _dialogs = new();

    [AvaloniaFact]
    public async Task Pinned_memories_are_searched_edited_shared_and_deleted_after_a_confirm()
    {
        Session.Conversations.Create("Day one", null, null);
        using var screen = Screen();
        // A vault without memories shows the empty hint; adding pinned memories clears it.
        Assert.NotNull(screen.EmptyHint);
        // Text that is only whitespace cannot be added.
        screen.NewPinned = "  ";
        Assert.False(screen.AddPinnedCommand.CanExecute(null));
        foreach (var text in new[] { "My sister is Ana", "Walked in the park" })
        {
            screen.NewPinned = text;
            screen.AddPinnedCommand.Execute(null);
        }
        Assert.Equal(("Pinned", null), (screen.Items[0].KindLabel, screen.EmptyHint));

        // Search results arrive asynchronously, so the test waits for the filtered list.
        screen.SearchQuery = "park";
        await Until(() => screen.Items.Count == 1);
        var park = screen.Items[0];
        Assert.Equal("same words", park.MatchReason);
        screen.ClearSearchCommand.Execute(null);
        // Clearing the search shows both memories again at once.
        Assert.Equal(2, screen.Items.Count);

        park = screen.Items.Single(i => i.EditText == "Walked in the park");
        park.EditText = "Walked in the big park";
        park.SaveCommand.Execute(null);
        // Setting Shared on the item writes through to the store, with no save command.
        screen.Items.Single(i => i.EditText == "Walked in the big park").Shared = true;
        Assert.Contains(Session.Memories.GetAll(), m => m is { Text: "Walked in the big park", Shared: true });
        var ana = screen.Items.Single(i => i.EditText == "My sister is Ana");
        ana.ConfirmDeleteCommand.Execute(null);
        Assert.True(ana.IsConfirmingDelete);
        ana.DeleteCommand.Execute(null);
        Assert.Equal(["Walked in the big park"], Session.Memories.GetAll().Select(m => m.Text));
        // The deleted item leaves the screen's list as well as the store.
        Assert.Single(screen.Items);
    }

    [AvaloniaFact]
    public async Task Export_then_import_reports_the_counts_and_a_wrong_passphrase()
    {
        var day = Session.Conversations.Create("Day one", null, null);
        var memory = _services.GetRequiredService<IMemoryService>();
        memory.AddPinned("Likes tea", day.Id);
        memory.AddPinned("Lives in Porto", day.Id);
        // The answer for both the export and the import dialogs, so the archive lands in the test
        // folder.
        _dialogs.Path = Path.Combine(_folder, "memories.archive");
        using (var screen = Screen())
        {
            (screen.ArchivePassphrase, screen.ArchiveConfirm) = ("archive pass", "archive pas");
            // A mismatched confirmation stops the export before anything is written.
            await screen.ExportCommand.ExecuteAsync(null);
            Assert.Equal("The passphrase and its confirmation are different.", screen.ArchiveMessage);
            (screen.ArchivePassphrase, screen.ArchiveConfirm) = ("archive pass", "archive pass");
            await screen.ExportCommand.ExecuteAsync(null);
            Assert.Equal("Exported 2 memories to memories.archive.", screen.ArchiveMessage);
        }

        // A second vault replaces the session, so the import goes into a store that has never held
        // these memories.
        _host.SetSession(NewVault("two"));
        Session.Conversations.Create("Evening", null, null);
        using var other = Screen();
        other.ArchivePassphrase = "wrong pass";
        await other.ImportCommand.ExecuteAsync(null);
        Assert.Equal("Wrong passphrase for this archive: nothing was imported.", other.ArchiveMessage);
        other.ArchivePassphrase = "archive pass";
        await other.ImportCommand.ExecuteAsync(null);
        // Imported memories go into the new vault's only conversation, which the message names.
        Assert.Equal("Imported 2 memories into “Evening”.", other.ArchiveMessage);
        other.ArchivePassphrase = "archive pass";
        await other.ImportCommand.ExecuteAsync(null);
        // Repeating the import adds nothing: both memories are found to be already present and are
        // skipped.
        Assert.Equal("Imported 0 memories into “Evening”; 2 memories already here, skipped.", other.ArchiveMessage);
        // The list fills in after the import without any command, so the test waits for both
        // items.
        await Until(() => other.Items.Count == 2);
    }

    private MemoryViewModel Screen() => new(_services.GetRequiredService<IMemoryService>(), _dialogs);
}
