using Avalonia;
using Avalonia.Headless;
using BraroRa.App.Tests;

[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]
// One app and dispatcher for the whole run: a reply or an embedding still finishing on a worker thread
// between tests then posts to that dispatcher instead of catching it while it is being reset.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace BraroRa.App.Tests;

/// <summary>Runs the real App (its styles and view locator) on Avalonia's headless platform.</summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
