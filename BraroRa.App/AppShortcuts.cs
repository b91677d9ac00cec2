using Avalonia.Input;

namespace BraroRa.App;

/// <summary>Window-wide key chords.</summary>
public static class AppShortcuts
{
    /// <summary>Locks the open vault at once (Ctrl+L, as the lock button's tip says).</summary>
    public static KeyGesture PanicLock { get; } = new(Key.L, KeyModifiers.Control);
}
