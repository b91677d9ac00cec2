using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroRa.App.Services;
using BraroRa.Core.Domain;
using BraroRa.Core.Generation;

namespace BraroRa.App.ViewModels;

/// <summary>
/// Image generation: pick an image model, type a prompt, generate, browse the gallery. The
/// gallery is the user's library of generated images (a type of artifact), rebuilt from the
/// service whenever the artifacts change.
/// </summary>
public partial class ImageStudioViewModel : ViewModelBase, IDisposable
{
    private readonly IImageService _images;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ModuleDescription))]
    private ImageModuleDescriptor? _selectedModule;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GenerateCommand))]
    private bool _busy;

    /// <summary>The selected image model's blurb, shown as the selector's tooltip.</summary>
    public string ModuleDescription => SelectedModule?.Description ?? "";

    public ObservableCollection<ImageModuleDescriptor> Modules { get; } = [];
    public ObservableCollection<ArtifactItemViewModel> Gallery { get; } = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GenerateCommand))]
    private string _prompt = "";

    [ObservableProperty]
    private string _status = "";

    [ObservableProperty]
    private string _emptyHint = "";

    public ImageStudioViewModel(IImageService images)
    {
        _images = images;
        _images.ArtifactsChanged += OnArtifactsChanged;

        foreach (var m in _images.Modules) Modules.Add(m);
        // Track the active module by field so changing it doesn't loop through its setter.
        _selectedModule = Modules.FirstOrDefault(m => m.Id == _images.ActiveModuleId);
        // Fills the gallery once up front; later changes arrive through ArtifactsChanged.
        Reload();
    }

    partial void OnSelectedModuleChanged(ImageModuleDescriptor? value)
    {
        // Skips a redundant SelectModule when the value already matches the service's active
        // module.
        if (value is not null && value.Id != _images.ActiveModuleId)
            _images.SelectModule(value.Id);
    }

    private void OnArtifactsChanged()
    {
        // Marshal to the UI thread: artifact changes can come from a background save.
        Dispatcher.UIThread.Post(Reload);
    }

    private bool CanGenerate => !Busy && !string.IsNullOrWhiteSpace(Prompt);

    [RelayCommand(CanExecute = nameof(CanGenerate))]
    private async Task GenerateAsync()
    {
        Status = "";
        Busy = true;
        try
        {
            // Cleared only on success, so after a failure the prompt stays for a retry.
            await _images.GenerateAsync(Prompt.Trim(), CancellationToken.None);
            Prompt = "";
        }
        catch (Exception ex)
        {
            Status = $"Couldn't generate an image: {ex.Message}";
        }
        finally
        {
            // Reset in finally so a failed generation still re-enables GenerateCommand.
            Busy = false;
        }
    }

    private void Reload()
    {
        ClearGallery();
        foreach (var a in _images.GetAll())
        {
            var bytes = _images.GetBytes(a.Id);
            Gallery.Add(new ArtifactItemViewModel(a, bytes, Delete));
        }
        EmptyHint = Gallery.Count == 0
            ? "No images yet. Describe something above and generate — it's stored, encrypted, only in this vault."
            : "";
    }

    private void Delete(ArtifactItemViewModel item)
    {
        _images.Delete(item.Id);   // ArtifactsChanged then rebuilds the gallery
    }

    private void ClearGallery()
    {
        // Every Reload rebuilds all items, so the old bitmaps are disposed here before they are
        // dropped.
        foreach (var it in Gallery) it.Image?.Dispose();
        Gallery.Clear();
    }

    public void Dispose()
    {
        // Unsubscribing stops the service from holding this view model and posting Reload after
        // disposal.
        _images.ArtifactsChanged -= OnArtifactsChanged;
        ClearGallery();
    }
}

/// <summary>One generated image in the gallery grid.</summary>
public partial class ArtifactItemViewModel : ObservableObject
{
    private readonly Action<ArtifactItemViewModel> _delete;

    public long Id { get; }
    public string Prompt { get; }
    public string Provenance { get; }   // "1024×1024 · 2026-05-30" — dimensions plus its date
    public Bitmap? Image { get; }

    public ArtifactItemViewModel(Artifact artifact, byte[]? bytes, Action<ArtifactItemViewModel> delete)
    {
        Id = artifact.Id;
        Prompt = artifact.Prompt;
        // Local time, so the date can differ from the UTC day: 23:30 UTC shown at UTC+2 is the
        // next day.
        Provenance = $"{artifact.Width}×{artifact.Height} · " +
                     artifact.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        _delete = delete;
        if (bytes is not null)
        {
            try
            {
                // Bytes that fail to decode leave Image null, so one bad artifact doesn't abort
                // the whole gallery rebuild.
                Image = new Bitmap(new MemoryStream(bytes));
            }
            catch
            {
                Image = null;
            }
        }
    }

    [RelayCommand]
    private void Delete() => _delete(this);
}
