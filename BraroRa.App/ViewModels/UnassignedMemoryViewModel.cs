/*
 * Presents a stored memory so the user can assign it, share it everywhere or delete it, copying
 * its id, kind, text and local creation time once at construction. Each command passes this item
 * back to a callback supplied by the owner, so the owner decides what assigning, sharing and
 * deleting actually do.
 */
using System.Globalization;
using System.Collections.Generic;
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroRa.Core.Domain;

namespace BraroRa.App.ViewModels;

public partial class UnassignedMemoryViewModel : ObservableObject
{
    private readonly Action<UnassignedMemoryViewModel, long> _assign;
    private readonly Action<UnassignedMemoryViewModel> _shareEverywhere;
    private readonly Action<UnassignedMemoryViewModel> _delete;

    public UnassignedMemoryViewModel(Memory memory, IReadOnlyList<ImportScopeOption> scopes, Action<UnassignedMemoryViewModel, long> assign,
        Action<UnassignedMemoryViewModel> shareEverywhere, Action<UnassignedMemoryViewModel> delete)
    {
        Id = memory.Id;
        Kind = memory.Kind;
        Text = memory.Text;
        CreatedLocal = memory.CreatedUtc.ToLocalTime();
        Scopes = scopes;
        _assign = assign;
        _shareEverywhere = shareEverywhere;
        _delete = delete;
    }

    public long Id { get; }
    public MemoryKind Kind { get; }
    public string Text { get; }
    public DateTimeOffset CreatedLocal { get; }
    /// <summary>
    /// Kind followed by the local creation date as yyyy-MM-dd; the invariant culture keeps the date
    /// format fixed whatever the user's locale.
    /// </summary>
    public string Provenance => $"{Kind} · {CreatedLocal.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}";
    public IReadOnlyList<ImportScopeOption> Scopes { get; }
    public bool HasScopes => Scopes.Count > 0;
    private bool CanAssign => SelectedScope is not null;

    /// <summary>
    /// Notifying AssignCommand makes it re-check CanAssign on each selection change; without this,
    /// Assign would stay disabled after a scope is picked.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AssignCommand))] private ImportScopeOption? _selectedScope;

    [RelayCommand(CanExecute = nameof(CanAssign))]
    private void Assign()
    {
        // Re-checks for null because the command can be executed directly without consulting
        // CanExecute.
        if (SelectedScope is { } scope)
        {
            _assign(this, scope.ConversationId);
        }
    }

    [RelayCommand]
    private void ShareEverywhere() => _shareEverywhere(this);

    [RelayCommand]
    private void Delete() => _delete(this);
}
