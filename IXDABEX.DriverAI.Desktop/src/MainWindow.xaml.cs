/*
 * Code-behind for the main application shell. It binds MainViewModel as the window's data context,
 * but the health panel gets its own DashboardViewModel resolved from App.Services. The window
 * reacts to three kinds of events: navigation changes, notifications and window-state changes.
 * Keyboard handlers route Ctrl+K to search, Alt+Left or BrowserBack to back navigation, and move
 * focus between the search box and its result list. The title-bar buttons minimize, toggle
 * maximize, or close the window.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Extensions.DependencyInjection;
using IXDABEX.DriverAI.Core.Notifications;
using IXDABEX.DriverAI.Desktop.ViewModels;

namespace IXDABEX.DriverAI.Desktop;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;

    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        // The view model is kept in _vm so the key handlers and the navigation handler can reach
        // it after construction.
        DataContext = _vm = vm;
        // This overrides the inherited DataContext, so bindings inside HealthHost resolve against
        // the dashboard view model, not MainViewModel.
        HealthHost.DataContext = App.Services.GetRequiredService<DashboardViewModel>();

        vm.Navigation.PropertyChanged += OnNavigationChanged;
        // Toast.Show is queued on the dispatcher, so it runs on the UI thread whichever thread
        // raised Posted.
        vm.State.Notifications.Posted += (_, n) => Dispatcher.BeginInvoke(() => Toast.Show(n));
        StateChanged += (_, _) =>
        {
            // IsWindowVisible becomes false only when minimized; Normal and Maximized both count
            // as visible.
            vm.State.IsWindowVisible = WindowState != WindowState.Minimized;
            MaxIcon.Data = (Geometry)FindResource(WindowState == WindowState.Maximized ? "Icon.RestoreWindow" : "Icon.Maximize");
            // The 7-pixel inset applies only while maximized and is reset to zero on restore.
            RootGrid.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
        };
        // The side column collapses below 1400 pixels of width. For example, at 1399 it is 0 wide,
        // and at 1400 it is 320.
        SizeChanged += (_, _) => RightColumn.Width = ActualWidth < 1400 ? new GridLength(0) : new GridLength(320);
    }

    private void OnNavigationChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only changes to Current trigger the transition, and only when animations are enabled;
        // other property changes are ignored.
        if (e.PropertyName != "Current" || !_vm.State.AnimationsActive) return;
        PageHost.BeginAnimation(OpacityProperty, new DoubleAnimation(0.2, 1, TimeSpan.FromMilliseconds(220)));
        // A fresh transform starting 10 pixels down replaces any previous one, so each navigation
        // replays the slide from the start.
        var transform = new TranslateTransform(0, 10);
        PageHost.RenderTransform = transform;
        transform.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    private void OnWindowKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.BrowserBack || ((e.Key == Key.System ? e.SystemKey : e.Key) == Key.Left && Keyboard.Modifiers == ModifierKeys.Alt))
        {
            _vm.Navigation.GoBack();
            e.Handled = true;
        }
    }

    private void OnSearchKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down && _vm.SearchResults.Count > 0)
        {
            // Down opens the popup and moves focus to the first result, so arrow keys then move
            // inside the list.
            _vm.IsSearchOpen = true;
            SearchList.SelectedIndex = 0;
            SearchList.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && _vm.SearchResults.Count > 0)
        {
            // Enter opens the top result directly, without the user selecting it first.
            _vm.OpenSearchHitCommand.Execute(_vm.SearchResults[0]);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape clears the query and closes the popup. It is left unhandled so the key keeps
            // routing.
            _vm.SearchText = "";
            _vm.IsSearchOpen = false;
        }
    }

    private void OnSearchHitClick(object sender, MouseButtonEventArgs e)
        => _vm.OpenSearchHitCommand.Execute(SearchList.SelectedItem as IXDABEX.DriverAI.Core.Search.SearchHit);

    private void OnSearchListKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            _vm.OpenSearchHitCommand.Execute(SearchList.SelectedItem as IXDABEX.DriverAI.Core.Search.SearchHit);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape closes the list and returns focus to the search box, but the typed text is
            // kept.
            _vm.IsSearchOpen = false;
            SearchBox.Focus();
        }
    }

    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnMaximize(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
