using BraroRa.Core.Settings;

namespace BraroRa.Core.Repositories;

public interface ISettingsRepository
{
    /// <summary>The vault's settings; defaults when none were saved yet.</summary>
    VaultSettings Get();

    void Save(VaultSettings settings);
}
