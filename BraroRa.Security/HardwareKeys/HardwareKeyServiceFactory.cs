/*
 * Picks the hardware-key service for the running OS. Windows gets the parent-window callback,
 * Linux gets the PIN prompt, and every other platform gets an unsupported service carrying a
 * message that points users to passphrase protection.
 */
using BraroRa.Core.Vault;

namespace BraroRa.Security.HardwareKeys;

/// <summary>Selects the platform implementation of <see cref="IHardwareKeyService"/>.</summary>
public static class HardwareKeyServiceFactory
{
    public static IHardwareKeyService Create(Func<IntPtr>? parentWindow = null,
        HardwareKeyPinPrompt? pinPrompt = null)
    {
        if (OperatingSystem.IsWindows())
        {
            return new WindowsHardwareKeyService(parentWindow);
        }

        if (OperatingSystem.IsLinux())
        {
            return new LinuxHardwareKeyService(pinPrompt);
        }

        return new UnsupportedHardwareKeyService(
            "This app can use security keys on Windows and Linux. Vaults on this machine can still be protected by a passphrase.");
    }
}
