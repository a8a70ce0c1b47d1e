using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using IXDABEX.DriverAI.Desktop.Services;
using IXDABEX.DriverAI.Licensing;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

/// <summary>Elemento del árbol de navegación lateral (estructura Windows).</summary>
public sealed partial class NavItemViewModel : ObservableObject
{
    public NavItemViewModel(string title, string iconKey, Route? route, string tooltip, params NavItemViewModel[] children)
    {
        Title = title;
        IconKey = iconKey;
        Route = route;
        Tooltip = tooltip;
        // The array is copied, so later changes to it do not reach Children.
        Children = new ObservableCollection<NavItemViewModel>(children);
    }

    public string Title { get; }
    public string IconKey { get; }
    public Route? Route { get; }
    public string Tooltip { get; }
    public ObservableCollection<NavItemViewModel> Children { get; }
    public bool HasChildren => Children.Count > 0;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private bool _isLocked;

    /// <summary>Geometría del icono centralizado (App.xaml: Icon.IconKey).</summary>
    public Geometry? Icon => Application.Current?.TryFindResource("Icon." + IconKey) as Geometry;

    /// <summary>Pincel de acento por sección para el icono (App.xaml: IconBrush.IconKey).</summary>
    public Brush? IconBrush => Application.Current?.TryFindResource("IconBrush." + IconKey) as Brush;

    /// <summary>Distintivo según la función que exige la ruta; vacío si no exige ninguna.</summary>
    public string LockBadge => Route is { } r && FeatureGate.RequiredFor(r) is { } f
        ? FeatureGate.BadgeFor(f) : "";

    /// <summary>
    /// Locks are not recomputed on their own. Call this again on the root whenever the plan
    /// changes.
    /// </summary>
    public void RefreshLock(FeatureGate gate)
    {
        // A node without a route, such as a group header, is never locked. Each child is judged by
        // its own route, so a locked parent does not lock its children.
        IsLocked = Route is { } r && !gate.CanOpen(r);
        foreach (var child in Children)
            child.RefreshLock(gate);
    }
}
