using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using BraroRa.App.Services;
using BraroRa.App.ViewModels;
using BraroRa.App.Views;
using BraroRa.Core.Generation;
using BraroRa.Core.Inference;
using BraroRa.Core.Vault;
using BraroRa.Inference;
using BraroRa.Security.HardwareKeys;
using BraroRa.Storage;

namespace BraroRa.App;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>The running app's container, once started (tests reach its session host through it).</summary>
    internal ServiceProvider? Services { get; private set; }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var services = Services = ConfigureServices();
            var navigation = services.GetRequiredService<INavigationService>();
            var host = services.GetRequiredService<IVaultSessionHost>();

            // Last-resort handlers: whatever escapes the ViewModels and services is caught and reported
            // as a calm, non-technical notice, and the open session is locked.
            Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                // Marking the exception handled keeps the dispatcher running instead of letting
                // the exception end the process.
                e.Handled = true;
                LogCrash(e.Exception, "ui-thread");
                // A throwing Lock is swallowed here so it cannot raise a second unhandled
                // exception from inside this handler.
                try { host.Lock(LockReason.Manual); } catch { }
                // WelcomeViewModel is transient, so this is a fresh instance carrying only this
                // notice.
                var welcome = services.GetRequiredService<WelcomeViewModel>();
                welcome.Notice = "Something went wrong, so the vault was locked to keep it safe. Please try again.";
                // Posted, so it lands after the notice-less welcome that the lock's own handler posts.
                Dispatcher.UIThread.Post(() => navigation.NavigateTo(welcome));
            };
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                // A non-Exception object is not logged, but the lock is still attempted. The
                // runtime still ends the process after this event.
                if (e.ExceptionObject is Exception ex) LogCrash(ex, "appdomain");
                try { host.Lock(LockReason.Manual); } catch { }
            };
            // Marking the exception observed stops it from being treated as unhandled. No lock
            // happens on this path.
            TaskScheduler.UnobservedTaskException += (_, e) => { LogCrash(e.Exception, "task"); e.SetObserved(); };
            // Last chance on any exit path (including a process termination by the shell, which raises no
            // managed unhandled exception): scrub the open session.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { host.Lock(LockReason.Manual); } catch { } };

            var window = new MainWindow { DataContext = navigation };
            host.Locked += reason =>
            {
                // Post runs the navigation on the UI thread, whichever thread raises Locked.
                Dispatcher.UIThread.Post(() =>
                {
                    // Lock surface per kind: an idle lock and a drive that disappears mid-session are
                    // reported; a manual lock returns silently.
                    var welcome = services.GetRequiredService<WelcomeViewModel>();
                    // A manual lock yields null, which clears any earlier notice.
                    welcome.Notice = reason switch
                    {
                        LockReason.Idle => "Locked after a spell of inactivity.",
                        LockReason.DriveUnavailable =>
                            "The vault's drive is no longer available, so the vault was locked. " +
                            "Reconnect it and open the vault again.",
                        _ => null
                    };
                    navigation.NavigateTo(welcome);
                });
            };

            // Idle auto-lock: any pointer/keyboard activity on the main window resets the session's
            // idle timer.
            //
            // The window-scoped "panic" lock rides the same tunnel pass: the platform's lock chord
            // locks the open vault — unless the key event is already handled or no vault is open.
            Point? activityAnchor = null;
            // Tunnel handlers on the window run before any child control can mark the event
            // handled, so activity over controls that consume input still counts.
            window.AddHandler(InputElement.PointerMovedEvent, (_, e) =>
            {
                // Real movement only: a hover or a layout-driven synthesized move must not keep the
                // vault open indefinitely. A move of at least about 8 px from the last counted position
                // resets the timer; Avalonia reports device-independent pixel coordinates.
                var point = e.GetPosition(window);
                if (activityAnchor is { } last)
                {
                    double dx = point.X - last.X, dy = point.Y - last.Y;
                    // Comparing squared distance against 64 avoids a square root and means an 8 px
                    // radius. A move of (5, 5) gives 50 and is ignored, while (6, 6) gives 72 and
                    // counts. The first move always counts because there is no anchor yet.
                    if ((dx * dx) + (dy * dy) < 64) return;
                }
                // The anchor moves only when a move counts, so several small moves add up against
                // the same point until together they pass 8 px.
                activityAnchor = point;
                host.ResetIdleTimer();
            }, RoutingStrategies.Tunnel);
            window.AddHandler(InputElement.PointerPressedEvent, (_, _) => host.ResetIdleTimer(),
                RoutingStrategies.Tunnel);
            window.AddHandler(InputElement.PointerWheelChangedEvent, (_, _) => host.ResetIdleTimer(),
                RoutingStrategies.Tunnel);
            window.AddHandler(InputElement.KeyDownEvent, (_, _) => host.ResetIdleTimer(),
                RoutingStrategies.Tunnel);
            // This is registered after the idle-reset handler, so the panic chord also resets the
            // timer first. Tunnel routing lets the window see the chord before a focused text box
            // can consume it.
            window.AddHandler(InputElement.KeyDownEvent,
                (_, e) =>
                {
                    // With no vault open, the chord is left unhandled and reaches the focused
                    // control as usual.
                    if (host.IsOpen && AppShortcuts.PanicLock.Matches(e))
                    {
                        e.Handled = true;
                        host.Lock(LockReason.Manual);
                    }
                },
                RoutingStrategies.Tunnel);
            desktop.ShutdownRequested += (_, _) => host.Lock(LockReason.Manual);

            // Every open path starts at the welcome screen, which carries the lock notice.
            navigation.NavigateTo<WelcomeViewModel>();

            // Startup splash, then swap to the real window: show the MainWindow before closing the splash
            // so the process never has zero top-level windows, and fall back to the MainWindow if anything
            // in the splash path fails.
            try
            {
                var splash = new SplashWindow();
                splash.Show();
                DispatcherTimer.RunOnce(() =>
                {
                    try
                    {
                        desktop.MainWindow = window;
                        window.Show();
                        window.Activate();
                    }
                    finally
                    {
                        // Closing the splash in finally keeps it from lingering if showing the
                        // main window throws.
                        try { splash.Close(); } catch { }
                    }
                }, TimeSpan.FromSeconds(1.8));
            }
            catch
            {
                desktop.MainWindow = window;
                window.Show();
                window.Activate();
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Last-resort crash log: on any unhandled failure the app locks the session (above) and records
    /// the exception with its source.
    /// </summary>
    private static void LogCrash(Exception ex, string source)
    {
        CrashLog.Write(ex, source);
    }

    internal static ServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();

        services.AddSingleton<IVaultManager, VaultManager>();
        services.AddSingleton<IVaultSessionHost, VaultSessionHost>();
        // The window handle is read lazily because MainWindow is only set when the splash timer
        // fires. Until then it is IntPtr.Zero.
        services.AddSingleton<IHardwareKeyService>(sp => HardwareKeyServiceFactory.Create(
            () => (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
                      ?.MainWindow?.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero,
            request => sp.GetRequiredService<IDialogService>().PromptForHardwareKeyPin(request)));

        // The AI ladder: one backend today, obtained by GetRequiredService (never `new`), behind the
        // opaque router. The image ladder: the Model Setup wizard's packs, preview and generation share
        // one registry.
        services.AddSingleton<LlamaInferenceService>();
        services.AddSingleton<IInferenceRouter>(sp => new InferenceRouter(new List<BackendEntry>
        {
            new BackendEntry(LlamaInferenceService.Descriptor, sp.GetRequiredService<LlamaInferenceService>())
        }));
        // IInferenceService and IInferenceRouter resolve to the same singleton router.
        services.AddSingleton<IInferenceService>(sp => sp.GetRequiredService<IInferenceRouter>());
        services.AddSingleton<IMemoryService, MemoryService>();
        services.AddSingleton<IModelSetupService, ModelSetupService>();
        services.AddSingleton<IConversationGenerationService, ConversationGenerationService>();
        services.AddSingleton<IImageGeneratorRegistry>(_ =>
            new ImageGeneratorRegistry(new IImageGenerator[] { new BuiltInImageGenerator() }));
        services.AddSingleton<IImageService, ImageService>();
        services.AddSingleton<INavigationService, NavigationService>();
        // Where an opened vault goes next: choosing a model, assigning memories, or the diary.
        services.AddSingleton<IVaultEntryRouter, VaultEntryRouter>();
        // The owner is read lazily for the same reason, so it can be null before the main window
        // is shown.
        services.AddSingleton<IDialogService>(_ => new DialogService(
            () => (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
                      ?.MainWindow));

        services.AddTransient<WelcomeViewModel>();
        services.AddTransient<OnboardingViewModel>();
        services.AddTransient<CreateVaultViewModel>();
        services.AddTransient<OpenVaultViewModel>();
        services.AddTransient<ChooseModelViewModel>();
        services.AddTransient<AssignMemoriesViewModel>();
        services.AddTransient<UnlockedViewModel>();
        services.AddTransient<SettingsViewModel>();
        // Choosing a model wants a *fresh* view model per invocation: a factory, not a
        // shared singleton.
        services.AddTransient<Func<ChooseModelViewModel>>(sp => () => sp.GetRequiredService<ChooseModelViewModel>());

        return services.BuildServiceProvider();
    }
}
