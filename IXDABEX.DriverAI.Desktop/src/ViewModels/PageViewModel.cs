using CommunityToolkit.Mvvm.ComponentModel;

namespace IXDABEX.DriverAI.Desktop.ViewModels;

/// <summary>
/// Common base for navigable pages: loading flag, status line and lifecycle hooks.
/// </summary>
public abstract partial class PageViewModel : ObservableObject
{
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _statusMessage;

    public abstract string Title { get; }
    public virtual string Subtitle => "";

    /// <summary>Called each time the page is shown.</summary>
    public virtual void OnNavigatedTo(object? parameter) { }
    /// <summary>Called when leaving the page.</summary>
    public virtual void OnNavigatedFrom() { }

    /// <summary>
    /// Returns "" when supported and the Windows 10/11 notice otherwise, so callers can bind the
    /// result directly.
    /// </summary>
    protected static string Platform(bool supported)
        => supported ? "" : "Esta función requiere Windows 10/11.";
}
