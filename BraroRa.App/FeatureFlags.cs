namespace BraroRa.App;

/// <summary>
/// Compile-time switches for the optional modalities. Image generation
/// stays off until someone builds and verifies a stable-diffusion.cpp module.
/// </summary>
internal static class FeatureFlags
{
    /// <summary>
    /// A const, so branches on it are fixed at build time; changing it needs a rebuild.
    /// </summary>
    public const bool ImageGeneration = false;
}
