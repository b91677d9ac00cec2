/*
 * Tests the security-key service that HardwareKeyServiceFactory builds, against a native key
 * library that reads its device secret file and PIN from the process environment at each call.
 * PlugIn rewrites those two variables to plug in, swap or unplug a key. Service builds a fresh
 * service whose PIN prompt logs every request and answers from a fixed list in order. The tests
 * cover enrollment, secret recovery, a foreign key, a missing key, PIN retries, a cancelled
 * prompt, and a vault created and reopened with the key.
 */
using System.Runtime.InteropServices;
using BraroRa.Core.Vault;
using BraroRa.Security.HardwareKeys;
using BraroRa.Storage;

namespace BraroRa.HardwareKeys.Tests;

/// <summary>
/// Runs with the stand-in key from stubs/fido2 loaded (LD_LIBRARY_PATH=stubs/fido2/out). The key's
/// secret file and PIN are set per test in the native environment, which the stand-in reads at each call.
/// </summary>
public sealed class LinuxHardwareKeyServiceTests : IDisposable
{
    /// <summary>
    /// Each test has its own folder, so device secret files never carry over between tests.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("brarora-keys-").FullName;
    /// <summary>
    /// Every PIN request from every service in the test, in the order asked.
    /// </summary>
    private readonly List<HardwareKeyPinRequest> _requests = [];

    /// <summary>
    /// Each test starts with a key plugged in and no PIN set.
    /// </summary>
    public LinuxHardwareKeyServiceTests() => PlugIn("device.key", pin: null);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetEnv(string name, string value, int overwrite);

    [DllImport("libc", EntryPoint = "unsetenv")]
    private static extern int UnsetEnv(string name);

    /// <summary>Plugs in the key whose device secret lives in <paramref name="file"/>; null unplugs it.</summary>
    private void PlugIn(string? file, string? pin)
    {
        // Unsetting rather than setting an empty value leaves the library with no device at all.
        if (file is null) UnsetEnv("BRARORA_FIDO2_STUB_SECRET");
        else SetEnv("BRARORA_FIDO2_STUB_SECRET", Path.Combine(_folder, file), 1);
        if (pin is null) UnsetEnv("BRARORA_FIDO2_STUB_PIN");
        else SetEnv("BRARORA_FIDO2_STUB_PIN", pin, 1);
    }

    /// <summary>The service as the App makes it, with a prompt that answers the given PINs in turn.</summary>
    private IHardwareKeyService Service(params string?[] answers)
    {
        // The counter is captured by the prompt; a prompt beyond the given answers throws
        // IndexOutOfRangeException.
        var asked = 0;
        return HardwareKeyServiceFactory.Create(null, request =>
        {
            _requests.Add(request);
            // A null answer returns null to the service, which the cancel test expects to refuse.
            return answers[asked++]?.ToCharArray();
        });
    }

    [Fact]
    public void Enrolled_key_gives_the_same_secret_back_and_a_second_credential_another()
    {
        var service = Service();
        // The reason is shown as the failure message if the key is not found.
        Assert.True(service.IsAvailable, service.UnavailableReason);

        var first = service.Enroll("Key");
        var second = service.Enroll("Key");

        Assert.Equal(32, first.Secret.Length);
        // A separate service recovers the same secret from the credential alone.
        Assert.Equal(first.Secret, Service().GetSecret(first.Credential));
        Assert.NotEqual(first.Secret, second.Secret);
        // With no PIN set, no prompt is ever raised.
        Assert.Empty(_requests);
    }

    [Fact]
    public void A_credential_from_another_key_is_not_recognised()
    {
        var enrollment = Service().Enroll("Key");
        // Swaps in another device secret, so the enrolled credential belongs to a key that is no
        // longer present.
        PlugIn("other.key", pin: null);

        Assert.Throws<VaultAuthenticationException>(() => Service().GetSecret(enrollment.Credential));
    }

    [Fact]
    public void No_key_plugged_in_is_reported_as_unavailable()
    {
        PlugIn(null, pin: null);

        var error = Assert.Throws<HardwareKeyUnavailableException>(() => Service().Enroll("Key"));
        Assert.Contains("No security key", error.Message);
    }

    [Fact]
    public void A_wrong_PIN_is_asked_again_with_the_retries_left()
    {
        PlugIn("device.key", pin: "1234");

        // Answers the prompts in turn: a wrong PIN, then the right one twice.
        var enrollment = Service("0000", "1234", "1234").Enroll("Key");

        // After the wrong PIN the request shows 7 retries and a true flag; the third request is
        // back at 8.
        Assert.Equal(
            [new("BraroRa stand-in key", 8, false), new("BraroRa stand-in key", 7, true), new("BraroRa stand-in key", 8, false)],
            _requests);
        Assert.Equal(enrollment.Secret, Service("1234").GetSecret(enrollment.Credential));
    }

    [Fact]
    public void A_cancelled_PIN_prompt_refuses()
    {
        PlugIn("device.key", pin: "1234");

        // The cast makes params pass a one-element array holding null instead of a null array.
        Assert.Throws<VaultAuthenticationException>(() => Service((string?)null).Enroll("Key"));
    }

    [Fact]
    public void A_vault_made_with_the_key_reopens_with_it_and_refuses_another_key()
    {
        var manager = new VaultManager();
        var file = Path.Combine(_folder, "a.vault");
        var service = Service();
        // The session is disposed at once; only the file is needed.
        manager.CreateVault(file, new VaultCreateOptions { Mode = UnlockMode.HardwareKey, HardwareKey = service.Enroll("Key") }).Dispose();
        // Each open asks a fresh service, so whichever key the environment names at that moment
        // answers.
        var withKey = new VaultFactors { HardwareSecret = credential => Service().GetSecret(credential) };

        manager.OpenVault(file, withKey).Dispose();
        PlugIn("other.key", pin: null);
        // With the other key plugged in, the same factors are refused.
        Assert.Throws<VaultAuthenticationException>(() => manager.OpenVault(file, withKey));
    }
}
