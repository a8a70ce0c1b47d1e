using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace IXDABEX.DriverAI.Desktop.Behaviors;

/// <summary>
/// Attached-property animations for the premium dashboard: a smooth,
/// property-driven icon spin and a gentle icon pulse. These never animate
/// layout, only a transform/opacity on an element that opts in.
///
///   &lt;ContentControl cl:AnimationBehavior.SpinSeconds="3"
///                    cl:AnimationBehavior.IsActive="{Binding IsScanning}" /&gt;
///   &lt;ContentControl cl:AnimationBehavior.Pulse="True"
///                    cl:AnimationBehavior.IsActive="{Binding IsScanning}" /&gt;
/// </summary>
public static class AnimationBehavior
{
    // ---- Spin ----------------------------------------------------------------

    public static readonly DependencyProperty SpinSecondsProperty =
        DependencyProperty.RegisterAttached("SpinSeconds", typeof(double), typeof(AnimationBehavior),
            new PropertyMetadata(0d, Update));

    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.RegisterAttached("IsActive", typeof(bool), typeof(AnimationBehavior),
            new PropertyMetadata(false, Update));

    public static readonly DependencyProperty PulseProperty =
        DependencyProperty.RegisterAttached("Pulse", typeof(bool), typeof(AnimationBehavior),
            new PropertyMetadata(false, Update));

    public static double GetSpinSeconds(DependencyObject o) => (double)o.GetValue(SpinSecondsProperty);
    public static void SetSpinSeconds(DependencyObject o, double v) => o.SetValue(SpinSecondsProperty, v);
    public static bool GetIsActive(DependencyObject o) => (bool)o.GetValue(IsActiveProperty);
    public static void SetIsActive(DependencyObject o, bool v) => o.SetValue(IsActiveProperty, v);
    public static bool GetPulse(DependencyObject o) => (bool)o.GetValue(PulseProperty);
    public static void SetPulse(DependencyObject o, bool v) => o.SetValue(PulseProperty, v);

    /// <summary>
    /// Shared callback for all three properties, so a change to any of them re-applies the whole
    /// state and the order the properties are set in does not matter.
    /// </summary>
    private static void Update(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement el) return;
        bool active = GetIsActive(d);

        double spin = GetSpinSeconds(d);
        // Zero means no spin, and the element's existing transform is left alone.
        if (spin != 0)
        {
            // A RotateTransform on the element, angle animated 0->360 forever. The sign
            // picks the direction: a negative value spins counter-clockwise, and the
            // transform's origin is centred so the icon stays put.
            if (el.RenderTransform is not RotateTransform rt || rt.IsFrozen)
            {
                // A frozen transform cannot be animated, so it is swapped for a fresh one. Any
                // other transform already on the element is replaced.
                rt = new RotateTransform();
                el.RenderTransform = rt;
                el.RenderTransformOrigin = new Point(0.5, 0.5);
            }
            if (active)
            {
                // Example: -3 animates 360 down to 0 over 3 seconds, turning counter-clockwise.
                int from = spin > 0 ? 0 : 360;
                rt.BeginAnimation(RotateTransform.AngleProperty,
                    new DoubleAnimation(from, 360 - from, TimeSpan.FromSeconds(Math.Abs(spin)))
                    { RepeatBehavior = RepeatBehavior.Forever });
            }
            else
            {
                // Clearing the animation drops the angle back to the transform's base value.
                rt.BeginAnimation(RotateTransform.AngleProperty, null);
            }
        }

        if (GetPulse(d))
        {
            if (active)
            {
                // Fades 0.45 to 1.0 over 1.4 seconds and back, so one full pulse takes 2.8
                // seconds.
                el.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(0.45, 1.0, TimeSpan.FromSeconds(1.4))
                    {
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = new SineEase(),
                    });
            }
            else
            {
                el.BeginAnimation(UIElement.OpacityProperty, null);
                // Leaves the icon fully opaque once pulsing stops.
                el.Opacity = 1;
            }
        }
    }
}
