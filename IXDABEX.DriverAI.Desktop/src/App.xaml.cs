/*
 * Starts the WPF desktop app in one of three modes chosen from command-line flags: an elevated
 * helper that exits at once, a self-test run, or a normal session. A self-test or normal start
 * follows a fixed order. It registers the error handler, creates the folders, builds the singleton
 * service container, migrates and trims the database, and loads settings and language. It then
 * restores scan and license state, shows an optional splash and then the main window, and
 * navigates. Self-test runs its script and shuts down. A normal session starts a 15-minute
 * scheduler and either scans or refreshes extras. Other code reaches the shared container through
 * the static Services property, and OnExit stops the timer and disposes it.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using IXDABEX.DriverAI.Core.Abstractions;
using IXDABEX.DriverAI.Core.Data;
using IXDABEX.DriverAI.Core.Ipc;
using IXDABEX.DriverAI.Core.Notifications;
using IXDABEX.DriverAI.Desktop.Services;
using IXDABEX.DriverAI.Desktop.ViewModels;
using IXDABEX.DriverAI.Desktop.Views;
using IXDABEX.DriverAI.DriverEngine;
using IXDABEX.DriverAI.Diagnostics.Analysis;
using IXDABEX.DriverAI.Gaming;
using IXDABEX.DriverAI.Hardware;
using IXDABEX.DriverAI.Licensing;
using IXDABEX.DriverAI.NeuralEngine;
using IXDABEX.DriverAI.Security;

namespace IXDABEX.DriverAI.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Assigned once in OnStartup; it stays null in --wu-install mode, which is why OnExit uses ?.
    /// </summary>
    private ServiceProvider? _services;
    /// <summary>
    /// Created only in normal sessions, so it is null after a self-test or helper run.
    /// </summary>
    private DispatcherTimer? _scheduler;

    /// <summary>
    /// Only valid after OnStartup has built the container; before that, or in helper mode, the
    /// null-forgiving operator lets null through.
    /// </summary>
    public static IServiceProvider Services => ((App)Current)._services!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // `--wu-install` runs the elevated helper process
        // (see WindowsUpdateInstallService.RunElevated). No window, no scan.
        if (e.Args.Contains("--wu-install", StringComparer.Ordinal))
        {
            // The helper's return value becomes the process exit code, and any exception becomes
            // exit code 1, a failure. This branch returns before the error handler, the database
            // and the services exist.
            try { Shutdown(WindowsUpdateInstallService.RunElevated(e.Args)); }
            catch { Shutdown(1); }
            return;
        }

        // Attached before any service work so failures in the later startup steps reach the log.
        DispatcherUnhandledException += OnUnhandled;
        // Unlike --wu-install, this flag is matched case-insensitively.
        bool selfTest = e.Args.Contains("--selftest", StringComparer.OrdinalIgnoreCase);
        if (selfTest) SelfTest.AttachListeners();

        // CreateDirectory does nothing when the folder exists; Logs must exist before OnUnhandled
        // appends to it.
        Directory.CreateDirectory(AppPaths.Root);
        Directory.CreateDirectory(AppPaths.Logs);

        _services = ConfigureServices();
        var db = _services.GetRequiredService<IxdabexDatabase>();
        // The schema is migrated before retention runs and before any repository touches the
        // database.
        db.Migrate();
        db.ApplyRetention(TimeSpan.FromDays(365), TimeSpan.FromDays(180), TimeSpan.FromDays(30));

        var settings = _services.GetRequiredService<SettingsService>();
        // Settings are loaded here because the language, intro and animation choices below read
        // state.Settings.
        settings.Load();
        var state = _services.GetRequiredService<AppState>();

        // Array.IndexOf matches "--lang" exactly. With args ["--lang","en"], li is 0 and 1 < 2, so
        // "en" loads; if "--lang" is the last argument, the saved language is used.
        int li = Array.IndexOf(e.Args, "--lang");
        Loc.Load(li >= 0 && li + 1 < e.Args.Length ? e.Args[li + 1] : state.Settings.Language);
        Loc.InstallHook();
        SplashWindow? splash = null;
        if (!selfTest && state.Settings.ShowIntro && !e.Args.Contains("--no-intro", StringComparer.OrdinalIgnoreCase))
        {
            // The intro animates only when animations are on and low-power mode is off.
            bool introAnimation = state.Settings.AnimationsEnabled && !state.Settings.LowPowerMode;
            splash = new SplashWindow(introAnimation);
            splash.Show();
        }

        // Persisted results, backup state and health are restored before any window shows them.
        var scan = _services.GetRequiredService<ScanCoordinator>();
        scan.LoadPersisted();
        scan.RefreshBackupState();
        scan.RecalculateHealth();
        // When the license status changes (activate / revoke / refresh), update
        // the speed profile and recalculate health.
        state.PropertyChanged += (_, pe) =>
        {
            if (pe.PropertyName == nameof(AppState.License))
            {
                // A null license gives null == true, which is false, so Turbo is on only for a
                // license with MultiUpdate.
                SpeedProfile.Turbo = state.License?.Has(Feature.MultiUpdate) == true;
                scan.RecalculateHealth();
            }
        };
        // The local, cached license is read first, so startup does not depend on the network.
        state.License = _services.GetRequiredService<LicenseService>().GetCurrent();
        // --license-token is for the screenshot/selftest tooling only: force-activate a
        // signed token without contacting the backend.
        if (selfTest)
        {
            int ti = Array.IndexOf(e.Args, "--license-token");
            if (ti >= 0 && ti + 1 < e.Args.Length)
                state.License = _services.GetRequiredService<LicenseService>().ActivateToken(e.Args[ti + 1]);
        }
        // Reset deactivates, then re-reads the current license so state reflects the deactivated
        // result.
        if (selfTest && e.Args.Contains("--license-reset", StringComparer.OrdinalIgnoreCase))
        {
            await _services.GetRequiredService<LicenseService>().DeactivateAsync();
            state.License = _services.GetRequiredService<LicenseService>().GetCurrent();
        }
        // Not awaited, so the 20-second network refresh never delays the window.
        if (!selfTest) _ = RefreshLicenseAsync(state);

        state.AssistantStatus = _services.GetRequiredService<AssistantConfigProvider>().ConfiguredStatus();
        _ = _services.GetRequiredService<PrivilegedOperations>().RefreshAvailabilityAsync();
        _services.GetRequiredService<PerformanceMonitorService>().Start();

        // The main window is built only after the splash finishes; closing the splash after the
        // window is shown keeps a window open throughout, which matters under WPF's default
        // OnLastWindowClose shutdown mode.
        if (splash is not null) await splash.WaitAsync();

        var window = new MainWindow(_services.GetRequiredService<MainViewModel>());
        MainWindow = window;
        window.Show();
        splash?.Close();

        var nav = _services.GetRequiredService<NavigationService>();
        int pi = Array.IndexOf(e.Args, "--page");
        // The route name is parsed case-insensitively. A missing or unknown --page value falls
        // back to Route.DriverUpdater.
        nav.Navigate(pi >= 0 && pi + 1 < e.Args.Length && Enum.TryParse<Route>(e.Args[pi + 1], true, out var route) ? route : Route.DriverUpdater);

        // Self-test passes the scan coordinator only with --scan, and ends the process when the
        // script completes, skipping the scheduler.
        if (selfTest)
        {
            bool runScan = e.Args.Contains("--scan", StringComparer.OrdinalIgnoreCase);
            await SelfTest.RunAsync(_services.GetRequiredService<NavigationService>(), Dispatcher,
                runScan ? scan : null, state);
            Shutdown();
            return;
        }

        StartScheduler(state, scan);
        // Either a full scan or only the lighter extras refresh runs at startup, never both.
        if (state.Settings.ScanOnStartup) await scan.RunAsync();
        else await scan.RefreshExtrasAsync();
    }

    private void StartScheduler(AppState state, ScanCoordinator scan)
    {
        // The timer only polls every 15 minutes; the real cadence comes from
        // ScheduledScanIntervalHours.
        _scheduler = new DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
        _scheduler.Tick += async (_, _) =>
        {
            var s = state.Settings;
            // A tick does nothing while scheduling is off or a scan is already running, so scans
            // never overlap from here.
            if (!s.ScheduledScanEnabled || state.IsScanning) return;
            // Never having scanned makes the scan due at the first tick. With an interval of 6 and
            // a last scan 7 hours ago, 7h ≥ 6h, so it runs; an interval of 0 or less is clamped to
            // 1 hour.
            bool due = state.LastScanAt is null ||
                       DateTimeOffset.Now - state.LastScanAt >= TimeSpan.FromHours(Math.Max(1, s.ScheduledScanIntervalHours));
            if (due) await scan.RunAsync();
        };
        _scheduler.Start();
    }

    /// <summary>
    /// Every registration is a singleton; factory lambdas run on first resolution, not here.
    /// </summary>
    private static ServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();

        services.AddSingleton(_ => IxdabexDatabase.ForFile(AppPaths.Database));
        services.AddSingleton<IClock, SystemClock>();
        services.AddSingleton<INotificationCenter>(_ => new NotificationCenter());
        services.AddSingleton<ISettingsStore, SqliteSettingsStore>();
        services.AddSingleton<IAuditLog, SqliteAuditLog>();
        services.AddSingleton<ScanRepository>();
        services.AddSingleton<BackupRepository>();
        services.AddSingleton<InstallJobRepository>();
        services.AddSingleton<PerformanceRepository>();
        services.AddSingleton<AiSessionRepository>();
        services.AddSingleton(_ => new SecretStore(AppPaths.Secrets));
        services.AddSingleton<SafeProcessRunner>();
        services.AddSingleton(_ => TrustedSourceRegistry.Default());
        services.AddSingleton<CompatibilityGuard>();
        services.AddSingleton<IxdabexServiceClient>();
        // One shared client with a 60-second timeout serves the catalogs, licensing and the
        // assistant client.
        services.AddSingleton(_ => new HttpClient { Timeout = TimeSpan.FromSeconds(60) });
        services.AddSingleton<IHardwareInventory, WmiHardwareInventory>();

        services.AddSingleton<LocalDriverCatalog>();
        // This machine's Windows Update history, behind its setting.
        services.AddSingleton(sp =>
        {
            var st = sp.GetRequiredService<AppState>();
            return new WindowsUpdateDriverCatalog(() => st.Settings.WindowsUpdateDriversEnabled);
        });
        services.AddSingleton<IDriverCatalog>(sp =>
        {
            var state = sp.GetRequiredService<AppState>();
            var cloud = new CloudDriverCatalog(sp.GetRequiredService<HttpClient>(),
            () => state.Settings.BackendBaseUrl, AppPaths.Cache);
            // Microsoft Update Catalog source, behind its setting.
            var msCatalog = new MicrosoftUpdateCatalog(sp.GetRequiredService<HttpClient>(),
                () => state.Settings.MicrosoftCatalogEnabled, Path.Combine(AppPaths.Cache, "ms-catalog.json"));
            var windowsUpdate = sp.GetRequiredService<WindowsUpdateDriverCatalog>();
            // The composite receives its sources in this order: local, cloud, Windows Update,
            // Microsoft catalog.
            return new CompositeDriverCatalog(new IDriverCatalog[] { sp.GetRequiredService<LocalDriverCatalog>(), cloud, windowsUpdate, msCatalog });
        });
        services.AddSingleton<NeuralScanEngine>();

        services.AddSingleton<EventLogCollector>();
        services.AddSingleton<PerformanceSampler>();
        services.AddSingleton(sp => new PowerProfileManager(
            sp.GetRequiredService<SafeProcessRunner>(), AppPaths.PowerState));
        services.AddSingleton(sp =>
        {
            var state = sp.GetRequiredService<AppState>();
            const string licensingPublicKeyPem =
                "-----BEGIN PUBLIC KEY-----\n" +
                "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEqLj5Pi4pg6WpGZ2FIgUwlPc4x+1E\n" +
                "lCOPnfByx6TrsQH5rahrz9x32UEAEcLghFHcECcV0/KxD6+OOvcPAycCUw==\n" +
                "-----END PUBLIC KEY-----";
            // Both the key read from the embedded resource, which may be null, and the constant
            // PEM text are passed in.
            return new LicenseService(
                sp.GetRequiredService<IxdabexDatabase>(),
                LoadLicensingPublicKey(),
                sp.GetRequiredService<HttpClient>(),
                () => state.Settings.BackendBaseUrl,
                null,
                licensingPublicKeyPem,
                "https://licensing.example");
        });

        services.AddSingleton<INeuralDataSource, DesktopNeuralDataSource>();
        // The approval gate resolves to the same DialogService singleton, not to a second
        // instance.
        services.AddSingleton<IUserApprovalGate>(sp => sp.GetRequiredService<DialogService>());
        services.AddSingleton<NeuralToolDispatcher>();
        services.AddSingleton<LocalRulesEngine>();
        services.AddSingleton(sp => new OpenAiResponsesClient(sp.GetRequiredService<HttpClient>()));
        services.AddSingleton<AssistantConfigProvider>();
        services.AddSingleton(sp =>
        {
            var cfg = sp.GetRequiredService<AssistantConfigProvider>();
            return new NeuralCore(sp.GetRequiredService<OpenAiResponsesClient>(),
                sp.GetRequiredService<NeuralToolDispatcher>(), sp.GetRequiredService<LocalRulesEngine>(), cfg.Get);
        });

        services.AddSingleton<AppState>();
        services.AddSingleton<DialogService>();
        services.AddSingleton<NavigationService>();
        services.AddSingleton<SearchService>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<ScanCoordinator>();
        services.AddSingleton<PerformanceMonitorService>();
        services.AddSingleton<PrivilegedOperations>();
        services.AddSingleton<FeatureGate>();
        services.AddSingleton<WindowsUpdateInstallService>();
        services.AddSingleton<FixService>();

        services.AddSingleton<MainViewModel>();
        services.AddSingleton<AssistantPanelViewModel>();

        // Each entry in NavigationService.Pages is registered as a singleton, so navigating back
        // reuses the same page instance.
        foreach (var page in NavigationService.Pages.Values)
            services.AddSingleton(page);

        return services.BuildServiceProvider();
    }

    private async Task RefreshLicenseAsync(AppState state)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // _services is already built whenever this runs, since it is only called after
            // ConfigureServices.
            state.License = await _services!.GetRequiredService<LicenseService>().RefreshAsync(cts.Token);
        }
        catch (Exception)
        {
            // Offline or server unavailable — the cached lease stays as-is.
        }
    }

    private static string? LoadLicensingPublicKey()
    {
        var asm = Assembly.GetExecutingAssembly();
        // The first resource whose name ends with the file name, compared case-insensitively, is
        // used; none gives null.
        var name = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("licensing-public.pem", StringComparison.OrdinalIgnoreCase));
        if (name is null) return null;
        using var s = asm.GetManifestResourceStream(name)!;
        return new StreamReader(s).ReadToEnd();
    }

    private void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Only IOException is swallowed, so a failed log write does not replace the original
        // error.
        try { File.AppendAllText(Path.Combine(AppPaths.Logs, "desktop-errors.log"), $"{DateTimeOffset.Now:O} {e.Exception}\n\n"); }
        catch (IOException) { }
        // The handler cannot see StartupEventArgs, so it re-reads the process arguments; in
        // self-test the error is handled without a dialog that would block the run.
        if (Environment.GetCommandLineArgs().Contains("--selftest", StringComparer.OrdinalIgnoreCase))
        {
            e.Handled = true;
            return;
        }
        MessageBox.Show("Se produjo un error inesperado. Se ha guardado en el registro de diagnóstico.\n\n" + e.Exception.Message,
            "IXDABEX DRIVER", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking it handled keeps the app running after the user dismisses the message.
        e.Handled = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The timer is stopped before the container is disposed, so no tick runs against disposed
        // services.
        _scheduler?.Stop();
        _services?.Dispose();
        base.OnExit(e);
    }
}
