/*
 * Resolves the page view model for each Route, caches one instance per route and keeps a back
 * stack of routes already visited. Navigate first sends a gated route to the upgrade page,
 * carrying the blocked feature and route in an UpgradeRequest, and then switches pages in a fixed
 * order: push the old route, notify the old page, set CurrentRoute and Current, notify the new
 * page, raise Navigated. GoBack follows the same order, but it reuses the cached page and passes
 * no parameter. RequireFeature gates buttons the same way through a confirmation dialog.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using IXDABEX.DriverAI.Core.Models;
using IXDABEX.DriverAI.Desktop.ViewModels;
using IXDABEX.DriverAI.Licensing;

namespace IXDABEX.DriverAI.Desktop.Services;

public sealed partial class NavigationService : ObservableObject
{
    /// <summary>
    /// Navigate indexes this map directly, so a route missing from it throws KeyNotFoundException
    /// the first time it is visited.
    /// </summary>
    public static readonly IReadOnlyDictionary<Route, Type> Pages = new Dictionary<Route, Type>
    {
        [Route.Dashboard] = typeof(DashboardViewModel),
        [Route.DriverUpdater] = typeof(DriverUpdaterViewModel),
        [Route.AiOptimization] = typeof(AiOptimizationViewModel),
        [Route.Tools] = typeof(ToolsViewModel),
        [Route.SystemMonitor] = typeof(SystemMonitorViewModel),
        [Route.BackupRestore] = typeof(BackupRestoreViewModel),
        [Route.DownloadCenter] = typeof(DownloadCenterViewModel),
        [Route.Settings] = typeof(SettingsViewModel),
        [Route.Diagnostics] = typeof(DiagnosticsViewModel),
        [Route.Repair] = typeof(RepairViewModel),
        [Route.Hardware360] = typeof(Hardware360ViewModel),
        [Route.Gaming] = typeof(GamingViewModel),
        [Route.Security] = typeof(SecurityViewModel),
        [Route.Automation] = typeof(AutomationViewModel),
        [Route.Offline] = typeof(OfflineViewModel),
        [Route.History] = typeof(HistoryViewModel),
        [Route.Technician] = typeof(TechnicianViewModel),
        [Route.MyDevices] = typeof(MyDevicesViewModel),
        [Route.Account] = typeof(AccountViewModel),
        [Route.Notifications] = typeof(NotificationsViewModel),
        [Route.Assistant] = typeof(AssistantPageViewModel),
        [Route.Upgrade] = typeof(UpgradeViewModel),
        [Route.MoreApps] = typeof(MoreAppsViewModel),
    };

    private readonly IServiceProvider _services;
    /// <summary>
    /// Each route gets one page instance, reused on every later visit, so a page keeps its state
    /// between visits.
    /// </summary>
    private readonly Dictionary<Route, PageViewModel> _cache = [];
    private readonly Stack<Route> _back = [];

    [ObservableProperty] private PageViewModel? _current;
    [ObservableProperty] private Route _currentRoute;

    public NavigationService(IServiceProvider services) => _services = services;

    public event EventHandler<Route>? Navigated;

    public void Navigate(Route route, object? parameter = null)
    {
        // Paywall: destino con función premium y licencia insuficiente → pantalla de mejora
        // que explica qué obtiene; al activar la licencia vuelve al destino original.
        if (FeatureGate.RequiredFor(route) is { } needed
            && !_services.GetRequiredService<FeatureGate>().Has(needed))
        {
            // The caller's parameter is dropped; the request keeps the original route so the
            // upgrade page can return there.
            parameter = new UpgradeRequest(needed, route);
            route = Route.Upgrade;
        }

        if (!_cache.TryGetValue(route, out var page))
        {
            // The registered type must derive from PageViewModel, or this cast throws.
            page = (PageViewModel)_services.GetRequiredService(Pages[route]);
            _cache[route] = page;
        }

        // The first navigation, with no page yet, pushes nothing, and navigating to the route
        // already shown adds no duplicate entry.
        if (Current != null && CurrentRoute != route)
            _back.Push(CurrentRoute);

        Current?.OnNavigatedFrom();
        CurrentRoute = route;
        Current = page;
        page.OnNavigatedTo(parameter);
        Navigated?.Invoke(this, route);
    }

    /// <summary>Gate para botones: false (y ofrece mejora) si falta la función.</summary>
    public bool RequireFeature(Feature feature, string action)
    {
        if (_services.GetRequiredService<FeatureGate>().Has(feature)) return true;
        // Only when the user confirms does it open the upgrade page, with the current route as the
        // place to come back to.
        if (_services.GetRequiredService<DialogService>().Confirm(
            $"Función {FeatureGate.BadgeFor(feature)}: {Plans.DisplayName(feature)}",
            $"«{action}» forma parte de IXDABEX {FeatureGate.BadgeFor(feature)}. Tu plan actual es IXDABEX DRIVER FREE.",
            [..FeatureGate.Benefits(feature), "Pulsa Confirmar para ver los planes y activar tu licencia."],
            RiskLevel.None,
            false))
            Navigate(Route.Upgrade, new UpgradeRequest(feature, CurrentRoute));
        // Returns false even after the user confirms, so the gated action never runs from this
        // call.
        return false;
    }

    public bool CanGoBack => _back.Count > 0;

    public void GoBack()
    {
        if (_back.Count == 0) return;
        // Every route on the stack was current once, so its page is already in the cache. The
        // route being left is not pushed, so there is no forward history.
        var route = _back.Pop();
        Current?.OnNavigatedFrom();
        CurrentRoute = route;
        Current = _cache[route];
        Current.OnNavigatedTo(null);
        Navigated?.Invoke(this, route);
    }
}
