/*
 * Mirrors the notification center's items into Items and rebuilds health advice from the last
 * scan. The constructor wires two events: a post to the center queues Refresh on the UI
 * dispatcher, and a change to AppState.LastScan calls RefreshHealth. Both refreshes also run once
 * at construction and again on each navigation. The commands mark the center read or clear it,
 * reset the app-wide unread counter, and navigate or start a rescan.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IXDABEX.DriverAI.Core.Notifications;
using IXDABEX.DriverAI.Desktop.Services;
using IXDABEX.DriverAI.NeuralEngine;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

/// <summary>
/// Bandeja de notificaciones y centro de salud: avisos persistentes del ciclo de análisis
/// (driver faltante/desactualizado, errores, etc.) + recomendaciones profesionales de
/// <see cref="PcHealthAdvisor"/> sobre el último escaneo.
/// </summary>
public sealed partial class NotificationsViewModel : PageViewModel
{
    private readonly INotificationCenter _center;
    private readonly AppState _state;
    private readonly NavigationService _nav;
    private readonly ScanCoordinator _scan;

    public ObservableCollection<NotificationItem> Items { get; } = new();
    public ObservableCollection<PcAdvice> Health { get; } = new();
    [ObservableProperty] private string _healthSummary = "";

    public NotificationsViewModel(AppState state, NavigationService nav, ScanCoordinator scan)
    {
        _state = state;
        _nav = nav;
        _scan = scan;
        _center = state.Notifications;
        // Refresh is queued on the dispatcher instead of running inside the handler, so the
        // collection change happens on the UI thread. When Application.Current is null, nothing is
        // queued.
        _center.Posted += (_, _) => Application.Current?.Dispatcher.BeginInvoke(Refresh);
        // Only the LastScan property rebuilds health advice, and every other AppState change is
        // ignored. This handler calls RefreshHealth directly, on whichever thread raised the
        // event.
        state.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(AppState.LastScan)) RefreshHealth(); };
        Refresh();
        RefreshHealth();
    }

    public override string Title => "Notificaciones";
    public override string Subtitle => "Estado de los drivers y avisos";

    public string LastScanText => _state.LastScanAt is { } t ? $"Último análisis: {DashboardViewModel.Relative(t)}" : "Sin analizar";

    private void Refresh()
    {
        Items.Clear();
        foreach (var n in _center.Items) Items.Add(n);
    }

    private void RefreshHealth()
    {
        var advice = PcHealthAdvisor.Analyze(_state.LastScan);
        Health.Clear();
        foreach (var a in advice) Health.Add(a);
        HealthSummary = PcHealthAdvisor.Summary(advice);
        // LastScanText is computed, so its change is raised here by hand to keep it in step with
        // the new advice.
        OnPropertyChanged(nameof(LastScanText));
    }

    /// <summary>
    /// The app-wide unread counter is set to zero here instead of being derived from the center,
    /// and then the list is reloaded.
    /// </summary>
    [RelayCommand] private void MarkAllRead() { _center.MarkAllRead(); _state.UnreadNotifications = 0; Refresh(); }
    [RelayCommand] private void Clear() { _center.Clear(); _state.UnreadNotifications = 0; Refresh(); }

    /// <summary>
    /// Passes the advice's device instance id as the navigation parameter, or null when no advice
    /// is given.
    /// </summary>
    [RelayCommand] private void OpenUpdater(PcAdvice? a) => _nav.Navigate(Route.DriverUpdater, a?.DeviceInstanceId);
    [RelayCommand] private Task Rescan() => _scan.RunAsync();

    [RelayCommand]
    private void Open(NotificationItem? n)
    {
        // The notification stores its route as text. It navigates only when that text parses to a
        // Route value, and otherwise does nothing.
        if (n?.Route is { } route && Enum.TryParse<Route>(route, out var r)) _nav.Navigate(r);
    }

    public override void OnNavigatedTo(object? parameter) { Refresh(); RefreshHealth(); }
}
