using Avalonia;
using Avalonia.Headless;
using BraroRa.App.Tests;

[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]

namespace BraroRa.App.Tests;

/// <summary>Runs the real App (its styles and view locator) on Avalonia's headless platform.</summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
