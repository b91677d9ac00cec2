using BraroRa.Core.Inference;

namespace BraroRa.Core.Settings;

/// <summary>
/// Properties are init-only, so every change goes through `with`: each With method returns a copy
/// and leaves this instance unchanged.
/// </summary>
public sealed record VaultSettings
{
    /// <summary>
    /// Set together with ModelFolders by WithModelFolder; setting it directly does not add it to
    /// that list.
    /// </summary>
    public string? ModelFolder { get; init; }

    /// <summary>
    /// Every folder a model has been found in or put in, in the order they were first recorded.
    /// The list is kept in the settings, so the same folders are looked in on the next launch.
    /// </summary>
    public IReadOnlyList<string>? ModelFolders { get; init; }

    /// <summary>
    /// Returns this settings with <paramref name="folder"/> as the last used folder, and added to
    /// the end of <see cref="ModelFolders"/> unless a matching folder is already there.
    /// </summary>
    public VaultSettings WithModelFolder(string folder)
    {
        // A null folder list counts as empty, so the first call creates a one-item list.
        var existing = ModelFolders ?? Array.Empty<string>();
        // If the folder already matches one in the list, the list is kept as is and in its order,
        // but ModelFolder still takes the spelling passed in.
        return this with
        {
            ModelFolder = folder,
            ModelFolders = existing.Any(f => PathComparison.Match(f, folder))
                ? existing
                : existing.Append(folder).ToList()
        };
    }

    public string? ActiveModelFileName { get; init; }
    public string? ActiveBackendId     { get; init; }   // null = let the app decide

    /// <summary>
    /// Which picture-making module is active, if any.
    /// </summary>
    public string? ActiveImageModuleId { get; init; }

    /// <summary>
    /// How many model layers the GPU computes. -1 is the default.
    /// </summary>
    public int GpuLayerCount { get; init; } = -1;
    /// <summary>
    /// New profiles copy this value and GpuLayerCount, so changing them only affects models that
    /// have no profile yet.
    /// </summary>
    public int ContextSize     { get; init; } = 4096;

    /// <summary>
    /// What has been recorded about each model that has been used here.
    /// </summary>
    public IReadOnlyList<ModelProfile>? ModelProfiles { get; init; }

    public bool PromptForPersonaOnNewConversation { get; init; } = true;

    /// <summary>
    /// How many minutes of quiet before the app locks itself.
    /// </summary>
    public int IdleTimeoutMinutes { get; init; } = 5;

    /// <summary>
    /// After a reply, remember anything durable that was said about the person using it.
    /// </summary>
    public bool AutoRememberFacts { get; init; } = true;

    /// <summary>
    /// Bring what was remembered in earlier conversations into later ones.
    /// </summary>
    public bool RecallAcrossConversations { get; init; }

    /// <summary>
    /// Whether remembered facts are shared across all scopes.
    /// </summary>
    public bool MemoriesAllScoped { get; init; } = false;

    /// <summary>
    /// Where to find llama.cpp's shared libraries, if they are somewhere the app cannot look on its
    /// own. Null means the app looks by itself.
    /// </summary>
    public string? CustomNativeLibraryPath { get; init; }

    /// <summary>
    /// True if no model has been chosen and the built-in one is not the backend in use.
    /// </summary>
    public bool NeedsModelChoice =>
        ActiveBackendId != "builtin" && string.IsNullOrWhiteSpace(ActiveModelFileName);

    /// <summary>
    /// What has been recorded about this model, whether or not it is the active one. A model with
    /// no profile yet gets a new one that takes the current context size and GPU layer count.
    /// </summary>
    public ModelProfile ProfileFor(string fileName) =>
        ModelProfiles?.FirstOrDefault(p => p.ModelFileName == fileName)
        ?? new ModelProfile
        {
            ModelFileName = fileName,
            ContextSize = ContextSize,
            GpuLayerCount = GpuLayerCount
        };

    /// <summary>
    /// Where to look for the chosen model, with everything known about it. Null when no model has
    /// been chosen.
    /// </summary>
    public ModelSearch? DescribeModelSearch(string? vaultFilePath, string? appBaseDirectory = null,
        string? portableDirectory = null) =>
        string.IsNullOrWhiteSpace(ActiveModelFileName)
            ? null
            : new ModelSearch
            {
                FileName = ActiveModelFileName,
                ExpectedSizeBytes = ProfileFor(ActiveModelFileName).FileSizeBytes,
                LastUsedFolder = ModelFolder,
                RememberedFolders = ModelFolders,
                VaultFilePath = vaultFilePath,
                AppBaseDirectory = appBaseDirectory,
                PortableDirectory = portableDirectory
            };

    /// <summary>
    /// Drops any profile with the same file name and appends the new one, so each file name keeps
    /// at most one profile and the latest one moves to the end. File names are compared exactly,
    /// not with PathComparison.
    /// </summary>
    public VaultSettings WithProfile(ModelProfile profile) => this with
    {
        ModelProfiles = (ModelProfiles ?? Array.Empty<ModelProfile>())
            .Where(p => p.ModelFileName != profile.ModelFileName)
            .Append(profile)
            .ToList()
    };
}
