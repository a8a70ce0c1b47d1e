/*
 * WaitAsync returns a task that finishes on whichever comes first: a timer, any key press, or a
 * click on the skip element. The timer runs 3200 ms when animated and 600 ms otherwise. With
 * animation, the logo fades and scales in once loaded, while the brand and tagline fade in at
 * staggered delays. Without animation, every element starts at full opacity and scale.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace IXDABEX.DriverAI.Desktop.Views;

/// <summary>Animated branded startup screen; completes after a short delay or when the user skips.</summary>
public partial class SplashWindow : Window
{
    /// <summary>
    /// TrySetResult is used everywhere, so completing it more than once is harmless.
    /// </summary>
    private readonly TaskCompletionSource _done = new();

    public SplashWindow(bool animate)
    {
        InitializeComponent();
        if (animate)
        {
            Loaded += (_, _) =>
            {
                Logo.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(700)));
                var scale = new DoubleAnimation(0.8, 1, TimeSpan.FromMilliseconds(900))
                { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.4 } };
                LogoScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scale);
                LogoScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scale);
                // The brand fades in from 600 to 1200 ms and the tagline from 1000 to 1600 ms,
                // both well before the 3200 ms timer ends.
                Brand.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(600)) { BeginTime = TimeSpan.FromMilliseconds(600) });
                TagLine.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(600)) { BeginTime = TimeSpan.FromMilliseconds(1000) });
            };
        }
        else
        {
            Logo.Opacity = Brand.Opacity = TagLine.Opacity = 1;
            LogoScale.ScaleX = LogoScale.ScaleY = 1;
        }
        // The countdown starts at construction, not when the window is shown, and is not awaited
        // here.
        _ = CompleteAfterAsync(animate ? 3200 : 600);
    }

    public Task WaitAsync() => _done.Task;

    private async Task CompleteAfterAsync(int ms)
    {
        await Task.Delay(ms);
        // The timer still runs after a skip, so the status text changes even if the task already
        // completed.
        Status.Text = "Listo";
        _done.TrySetResult();
    }

    private void OnKey(object sender, KeyEventArgs e) => _done.TrySetResult();
    private void OnSkip(object sender, MouseButtonEventArgs e) => _done.TrySetResult();
}
