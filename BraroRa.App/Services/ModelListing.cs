/*
 * Pairs a read-only list of model options with a note string.
 */
using BraroRa.App.ViewModels;

namespace BraroRa.App.Services;

public readonly record struct ModelListing(IReadOnlyList<ModelOption> Models, string ExcludedNote)
{
    /// <summary>
    /// Builds a listing with no models and an empty note.
    /// </summary>
    public static ModelListing Empty => new(Array.Empty<ModelOption>(), "");
}
