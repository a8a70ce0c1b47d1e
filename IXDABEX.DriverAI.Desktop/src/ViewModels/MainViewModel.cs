/*
 * Shell view model for the main window: it builds the five rail entries, then reacts to three
 * event sources. Navigation events re-highlight the rail, notification posts refresh the unread
 * badge, and license changes re-raise the plan-dependent properties and recompute each entry's
 * lock. Typing in the search box refills SearchResults and opens or closes the results popup, and
 * choosing a hit navigates and resets the search. All navigation goes through the shared
 * NavigationService, so the rail highlight follows it wherever it starts.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IXDABEX.DriverAI.Core.Notifications;
using IXDABEX.DriverAI.Core.Search;
using IXDABEX.DriverAI.Desktop.Services;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

/// <summary>
/// Shell ViewModel: icon-rail, panel derecho plegable,
/// búsqueda global y accesos de perfil/ayuda/notificaciones.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Index queried on every keystroke by OnSearchTextChanged.
    /// </summary>
    private readonly SearchService _search;
    /// <summary>
    /// Plan gate consulted by IsFree, BrandSuffix and each rail entry's lock.
    /// </summary>
    private readonly FeatureGate _gate;

    /// <summary>
    /// Cleared and refilled on each search text change, so it only holds hits for the current text.
    /// </summary>
    public ObservableCollection<SearchHit> SearchResults { get; } = new();

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private bool _isSearchOpen;

    [ObservableProperty]
    private bool _isRightPanelVisible = true;

    public MainViewModel(
        NavigationService navigation,
        AppState state,
        SearchService search,
        AssistantPanelViewModel assistant,
        ScanCoordinator scan,
        FeatureGate gate)
    {
        _gate = gate;
        Navigation = navigation;
        State = state;
        _search = search;
        Assistant = assistant;

        // El rail: inicio → paneles → herramientas → ajustes / más de IXDABEX (icon-rail).
        NavItems = new ObservableCollection<NavItemViewModel>
        {
            new("Inicio", "Home", Route.Dashboard,
                "Panel de IXDABEX DRIVER: estado de tus drivers y «Arreglar todo»"),
            new("Actualizar", "Drivers", Route.DriverUpdater,
                "Drivers por actualizar y componentes para juegos"),
            new("Herramientas", "Toolbox", Route.Tools,
                "Arreglos con un clic: sonido, Internet, dispositivos, juegos…"),
            new("Ajustes", "Gear", Route.Settings,
                "Configuración, cuenta y licencia, notificaciones"),
            new("Más de IXDABEX", "Apps", Route.MoreApps,
                "Otros programas de IXDABEX Technologies"),
        };

        navigation.Navigated += (_, r) => SyncSelection(r);
        // Posted can be raised outside the UI thread, so the new count is assigned through the
        // dispatcher; with no running Application nothing is updated.
        state.Notifications.Posted += (_, _) =>
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                () => state.UnreadNotifications = state.Notifications.UnreadCount);
        state.PropertyChanged += (_, e) =>
        {
            // These four properties are computed from the license and raise no change notice of
            // their own, so a License change must re-raise them here.
            if (e.PropertyName != nameof(AppState.License)) return;
            OnPropertyChanged(nameof(LicenseDetail));
            OnPropertyChanged(nameof(IsFree));
            OnPropertyChanged(nameof(BrandSuffix));
            OnPropertyChanged(nameof(WindowTitle));
            // El candado de cada sección se recalcula al cambiar el plan.
            foreach (var item in NavItems) item.RefreshLock(_gate);
        };
        // The handler above only runs on later license changes, so locks are set once here for the
        // starting plan.
        foreach (var item in NavItems) item.RefreshLock(_gate);
    }

    /// <summary>Detalle de licencia para el panel derecho.</summary>
    public string LicenseDetail
    {
        get
        {
            var license = State.License;
            // No license means the free plan, which gets a fixed upsell message.
            if (license is null) return "Funciones esenciales gratuitas · Mejora a PRO para desbloquear todo";
            var d = license.ExpiresAt;
            // With an expiry, the message is followed by the local short date, as in "message ·
            // vence 31/12/2025"; otherwise only the message is shown.
            return d is { } dt ? $"{license.Message} · vence {dt.LocalDateTime:d}" : license.Message;
        }
    }

    public bool IsFree => !_gate.IsPaid;

    /// <summary>Sufijo de la marca según el plan (como «Drivers PRO»), para la cabecera.</summary>
    public string BrandSuffix => _gate.IsPaid
        ? _gate.License!.Plan.Name.Replace("IXDABEX DRIVER ", "", StringComparison.Ordinal) : "";

    /// <summary>Título de la ventana: «IXDABEX DRIVER PRO» o «IXDABEX DRIVER».</summary>
    public string WindowTitle => "IXDABEX DRIVER" + (BrandSuffix.Length > 0 ? " " + BrandSuffix : "");

    [RelayCommand]
    private void OpenUpgrade() => Navigation.Navigate(Route.Upgrade);

    public NavigationService Navigation { get; }
    public AppState State { get; }
    public AssistantPanelViewModel Assistant { get; }
    public ObservableCollection<NavItemViewModel> NavItems { get; }

    /// <summary>
    /// Abre una sección. Las que tienen submenú alternan además su expansión; si la sección
    /// tiene ruta propia, se navega a ella.
    /// </summary>
    [RelayCommand]
    private void NavigateItem(NavItemViewModel item)
    {
        // Collapses only when already expanded and its own route is current. An expanded item
        // whose route isn't current stays expanded, and a collapsed one expands.
        if (item.HasChildren)
            item.IsExpanded = !(item.IsExpanded && item.Route is { } r && r == Navigation.CurrentRoute);
        // Items without a route only toggle expansion.
        if (item.Route is { } route)
            Navigation.Navigate(route);
    }

    [RelayCommand]
    private void Navigate(Route route) => Navigation.Navigate(route);

    [RelayCommand]
    private void OpenSearchHit(SearchHit? hit)
    {
        if (hit is null) return;
        // The index stores routes as strings. If a name doesn't parse to Route, navigation is
        // skipped but the search is still reset. The parameter falls back to the entry title.
        if (Enum.TryParse<Route>(hit.Entry.Route, out var r))
            Navigation.Navigate(r, hit.Entry.Parameter ?? hit.Entry.Title);
        // This re-runs OnSearchTextChanged, which may reopen the popup from the empty query, so
        // the next line closes it explicitly.
        SearchText = "";
        IsSearchOpen = false;
    }

    [RelayCommand]
    private void OpenNotifications()
    {
        State.Notifications.MarkAllRead();
        // The badge counter is zeroed directly instead of waiting for a Posted event.
        State.UnreadNotifications = 0;
        Navigation.Navigate(Route.Notifications);
    }

    [RelayCommand]
    private void OpenHelp() => Navigation.Navigate(Route.Assistant);

    [RelayCommand]
    private void OpenProfile() => Navigation.Navigate(Route.Account);

    /// <summary>Pliega/despliega el panel derecho.</summary>
    [RelayCommand]
    private void ToggleRightPanel() => IsRightPanelVisible = !IsRightPanelVisible;

    /// <summary>Las sub-rutas también resaltan la entrada de su sección en el rail.</summary>
    public static Route Section(Route r) => r switch
    {
        Route.DriverUpdater or Route.AiOptimization or Route.DownloadCenter or Route.Gaming
            or Route.Automation => Route.DriverUpdater,
        Route.Tools or Route.SystemMonitor or Route.BackupRestore or Route.Diagnostics
            or Route.Repair or Route.Hardware360 or Route.Security or Route.Offline
            or Route.History or Route.Technician or Route.Assistant => Route.Tools,
        Route.Settings or Route.MyDevices or Route.Account or Route.Notifications
            or Route.Upgrade => Route.Settings,
        Route.MoreApps => Route.MoreApps,
        _ => Route.Dashboard,
    };

    private void SyncSelection(Route r)
    {
        // Sub-routes map to their rail section, e.g. Route.Repair gives Route.Tools, so
        // "Herramientas" is highlighted.
        var section = Section(r);
        foreach (var item in NavItems)
            item.IsSelected = item.Route == section;
    }

    /// <summary>
    /// Runs on every SearchText change. It takes at most 12 hits and opens the popup only when
    /// there is at least one.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        SearchResults.Clear();
        foreach (var hit in _search.Index.Search(value, 12))
            SearchResults.Add(hit);
        IsSearchOpen = SearchResults.Count > 0;
    }
}
