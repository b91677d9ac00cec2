using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BraroRa.Core.Generation;

namespace BraroRa.App.Services;

/// <summary>
/// Holds every registered image module and forwards generation to whichever one is currently
/// active. Modules are registered as a set; exactly one is active at a time (selected by
/// <see cref="SelectModule"/>). The first module given is the default.
/// </summary>
public sealed class ImageGeneratorRegistry : IImageGeneratorRegistry
{
    private readonly IReadOnlyList<IImageGenerator> _generators;
    private IImageGenerator _active;

    public ImageGeneratorRegistry(IReadOnlyList<IImageGenerator> generators)
    {
        // An empty set is rejected so _active is never null.
        if (generators.Count == 0)
        {
            throw new ArgumentException("At least one image module is required.", nameof(generators));
        }

        _generators = generators;
        _active = generators[0];
    }

    /// <summary>
    /// Builds a fresh list on every read, in registration order.
    /// </summary>
    public IReadOnlyList<ImageModuleDescriptor> Modules =>
        _generators.Select(g => g.Descriptor).ToList();

    public ImageModuleDescriptor ActiveModule => _active.Descriptor;

    public event Action? ModuleChanged;

    public bool SelectModule(string moduleId)
    {
        // Ids are compared with ordinal equality; on duplicate ids the earliest module wins. A
        // null or unknown id returns false and leaves the active module unchanged.
        IImageGenerator? chosen = _generators.FirstOrDefault(g => g.Descriptor.Id == moduleId);
        if (chosen is null)
        {
            return false;
        }

        // Reference comparison: reselecting the active module is a no-op that still returns true
        // but raises no ModuleChanged.
        if (chosen != _active)
        {
            _active = chosen;
            ModuleChanged?.Invoke();
        }

        return true;
    }

    public Task<GeneratedImage> GenerateAsync(ImageRequest request, CancellationToken ct) =>
        _active.GenerateAsync(request, ct);
}
