/*
 * Provides smooth mouse-wheel scrolling for a ScrollViewer through the attached Enabled property,
 * which hooks the viewer's PreviewMouseWheel. The wheel handler works out a target offset and
 * animates the private AnimatedOffset property; the change callback on that property moves the
 * viewer. TargetOffset keeps the pending target between notches, so quick turns add up instead of
 * restarting from the current position.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace BelveTia.Utilities
{
public static class SmoothScroll
{
    /// <summary>
    /// Only a ScrollViewer reacts to this property; on other elements the value is stored and
    /// nothing happens.
    /// </summary>
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled",
            typeof(bool),
            typeof(SmoothScroll),
            new PropertyMetadata(false, OnEnabledChanged));

    public static void SetEnabled(DependencyObject d, bool value)
        => d.SetValue(EnabledProperty, value);

    public static bool GetEnabled(DependencyObject d)
        => (bool)d.GetValue(EnabledProperty);

    private static void OnEnabledChanged(DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        if (d is ScrollViewer sv)
        {
            if ((bool)e.NewValue)
                sv.PreviewMouseWheel += OnPreviewMouseWheel;
            else
                sv.PreviewMouseWheel -= OnPreviewMouseWheel;
        }
    }

    /// <summary>
    /// The animation targets this property because the viewer's own vertical offset can only be set
    /// through ScrollToVerticalOffset, which this callback calls on each change.
    /// </summary>
    private static readonly DependencyProperty AnimatedOffsetProperty =
        DependencyProperty.RegisterAttached(
            "AnimatedOffset",
            typeof(double),
            typeof(SmoothScroll),
            new PropertyMetadata(0.0, (d, e) =>
            {
                if (d is ScrollViewer sv)
                {
                    sv.ScrollToVerticalOffset((double)e.NewValue);
                }
            }));

    private static readonly DependencyProperty TargetOffsetProperty =
    DependencyProperty.RegisterAttached("TargetOffset", typeof(double), typeof(SmoothScroll),
        new PropertyMetadata(0.0));

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var sv = sender as ScrollViewer;
        if (sv == null) return;

        e.Handled = true;

        double currentOffset = sv.VerticalOffset;
        double existingTarget = (double)sv.GetValue(TargetOffsetProperty);
        // A stored value of 0 means no animation is pending, so the current position is used as
        // the start.
        if (Math.Abs(existingTarget) < 0.0001) existingTarget = currentOffset;

        // A notch of 120 moves the target 48 units: from offset 100 it becomes 52, then is clamped
        // to between 0 and ScrollableHeight. A positive delta scrolls toward the top.
        double target = existingTarget - (e.Delta * 0.4);
        target = Math.Max(0, Math.Min(sv.ScrollableHeight, target));
        sv.SetValue(TargetOffsetProperty, target);



        var animation = new DoubleAnimation
        {
            From = currentOffset,
            To = target,
            Duration = TimeSpan.FromMilliseconds(240),
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.HoldEnd
        };

        Timeline.SetDesiredFrameRate(animation, 30);

        // When the animation ends, the final offset is applied and the target is reset to 0,
        // marking the viewer as idle.
        animation.Completed += (_, __) =>
        {
            sv.ScrollToVerticalOffset(target);
            sv.SetValue(TargetOffsetProperty, 0.0);
        };

        // Starting a new animation on the same property replaces the running one, which is why it
        // begins from the current offset.
        sv.BeginAnimation(AnimatedOffsetProperty, animation);

    }
}
}
