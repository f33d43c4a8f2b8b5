/*
 * Runs the app's small UI animations: opacity fades, height expand and collapse, and brush colour
 * tints for hover, focus, selection and flash feedback. Each animated target, whether element or
 * brush, has at most one current storyboard, kept in a weak table keyed by the target; every
 * animation starts only after the target's previous storyboard is stopped, and a completion
 * handler clears the entry only if its storyboard is still current. Durations pass through
 * Effective, which turns them to zero when the system has animations off, and zero-length requests
 * become direct property writes. The attach helpers wire pointer and focus events to a private
 * brush, and the flash helpers return an action the caller invokes later.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System.Runtime.CompilerServices;
using Dalrenor.App.Theme;
using Color = Windows.UI.Color;

namespace Dalrenor.App.Controls.Shared;

public static class Motion
{
    public static TimeSpan Hover { get; } = TimeSpan.FromSeconds(0.15);

    public static TimeSpan Transition { get; } = TimeSpan.FromSeconds(0.2);

    /// <summary>
    /// Read on every access, so a change to the system animation setting applies to the next
    /// animation; if the settings cannot be read, motion is treated as allowed.
    /// </summary>
    public static bool ReduceMotion
    {
        get
        {
            try
            {
                return !new Windows.UI.ViewManagement.UISettings().AnimationsEnabled;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// For example, Effective(Transition) is 0.2 s normally and zero with animations off; callers
    /// treat zero as "apply instantly".
    /// </summary>
    public static TimeSpan Effective(TimeSpan duration)
    {
        return ReduceMotion ? TimeSpan.Zero : duration;
    }

    public static ScalarTransition Scalar(TimeSpan duration)
    {
        return new ScalarTransition { Duration = Effective(duration) };
    }

    /// <summary>
    /// Attached duration that opts an element into a fade-in each time its Visibility becomes
    /// Visible; the zero default means no fade.
    /// </summary>
    public static readonly DependencyProperty FadeProperty =
        DependencyProperty.RegisterAttached(
            "Fade",
            typeof(Duration),
            typeof(Motion),
            new PropertyMetadata(new Duration(TimeSpan.Zero), OnFadeChanged));

    /// <summary>
    /// Weak keys, so this table does not keep elements alive; an entry lives as long as its
    /// element.
    /// </summary>
    private static readonly ConditionalWeakTable<UIElement, FadeState> FadeTable = new();

    /// <summary>
    /// Shared by fades, expand/collapse and tints, so starting any of them on a target stops
    /// whichever storyboard was running there before.
    /// </summary>
    private static readonly ConditionalWeakTable<DependencyObject, StoryBox> StoryTable = new();

    public static Duration GetFade(UIElement e)
    {
        return (Duration)e.GetValue(FadeProperty);
    }

    public static void SetFade(UIElement e, Duration value)
    {
        e.SetValue(FadeProperty, value);
    }

    private static void OnFadeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element)
        {
            return;
        }

        // Automatic, Forever and non-positive durations all count as zero and leave the element
        // unhooked.
        TimeSpan duration = e.NewValue is Duration value && value.HasTimeSpan ? value.TimeSpan : TimeSpan.Zero;

        if (duration <= TimeSpan.Zero)
        {
            return;
        }

        FadeState state = FadeTable.GetOrCreateValue(element);

        // Hooking happens once per element: a later Fade value neither re-registers the callback
        // nor replaces the stored duration.
        if (state.Hooked)
        {
            return;
        }

        state.Hooked = true;
        state.Duration = duration;
        // Seeding Last with the current visibility makes the first callback react only to a real
        // change.
        state.Last = element.Visibility;

        element.RegisterPropertyChangedCallback(UIElement.VisibilityProperty, OnFadeVisibility);

        if (element is FrameworkElement framework)
        {
            // Unloading bumps the generation so a fade begun before unload does not run its
            // completion action.
            framework.Unloaded += OnFadeUnloaded;
        }
    }

    private static void OnFadeUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is UIElement element && FadeTable.TryGetValue(element, out FadeState state))
        {
            state.Generation++;
        }
    }

    /// <summary>
    /// On show, opacity is reset to 0 and animated to 1; on hide nothing animates, and opacity and
    /// hit testing are restored so the element is in a normal state for the next show.
    /// </summary>
    private static void OnFadeVisibility(DependencyObject d, DependencyProperty _)
    {
        if (d is not UIElement element || !FadeTable.TryGetValue(element, out FadeState state))
        {
            return;
        }

        Visibility visibility = element.Visibility;

        if (visibility == state.Last)
        {
            return;
        }

        // Bumping before starting means any earlier fade's completion now sees a stale generation.
        state.Generation++;
        int generation = state.Generation;

        TimeSpan duration = Effective(state.Duration);

        // Stopping releases any fade, expand or collapse storyboard's hold on Opacity, so the
        // local writes below take effect.
        StopStoryboard(element);

        if (visibility == Visibility.Visible)
        {
            state.Last = Visibility.Visible;
            element.IsHitTestVisible = true;

            if (duration <= TimeSpan.Zero)
            {
                element.Opacity = 1;
            }
            else
            {
                element.Opacity = 0;
                FadeOpacity(element, 1, duration, generation, state);
            }
        }
        else
        {
            state.Last = Visibility.Collapsed;
            element.Opacity = 1;
            element.IsHitTestVisible = true;
        }
    }

    /// <summary>
    /// Animates Opacity from its current value to the target; done runs only if no visibility
    /// change or unload bumped the generation after gen was captured.
    /// </summary>
    private static void FadeOpacity(UIElement el, double to, TimeSpan duration, int gen, FadeState state, Action done = null)
    {
        Storyboard sb = new Storyboard();

        DoubleAnimation anim = new DoubleAnimation
        {
            To = to,
            Duration = new Duration(duration),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };

        Storyboard.SetTarget(anim, el);
        Storyboard.SetTargetProperty(anim, "Opacity");
        sb.Children.Add(anim);

        StoryBox box = StoryTable.GetOrCreateValue(el);

        // A completed storyboard clears the box only if it is still the current one; a newer
        // storyboard started meanwhile must stay stoppable. The current one then stops, leaving its
        // end value as the local value, so later writes to Opacity take effect. The generation
        // check then drops the callback when the visibility changed or the element unloaded after
        // this fade began.
        sb.Completed += (_, _) =>
        {
            if (ReferenceEquals(box.Storyboard, sb))
            {
                box.Storyboard = null;
                el.Opacity = to;
                sb.Stop();
            }

            if (state.Generation != gen)
            {
                return;
            }

            done?.Invoke();
        };

        box.Storyboard = sb;
        sb.Begin();
    }

    /// <summary>
    /// With animate false, or animations off, the change is applied at once; otherwise it runs over
    /// 0.2 s.
    /// </summary>
    public static void SetExpanded(FrameworkElement host, bool expanded, bool animate)
    {
        TimeSpan duration = animate ? Effective(Transition) : TimeSpan.Zero;

        if (expanded)
        {
            Expand(host, duration);
        }
        else
        {
            Collapse(host, duration);
        }
    }

    /// <summary>
    /// Gives the control a white overlay brush: alpha 0 idle, 20 (0.08 × 255 = 20.4, rounded) on
    /// hover or focus, 38 (0.15 × 255 = 38.25) while pressed.
    /// </summary>
    public static void AttachHoverFill(Control control)
    {
        SuppressDefaultChrome(control);

        SolidColorBrush brush = new SolidColorBrush(White(0));
        control.Background = brush;

        bool over = false;
        bool pressed = false;

        void Update()
        {
            // Focus keeps the hover shade even after the pointer leaves.
            bool on = over || control.FocusState != FocusState.Unfocused;
            Tint(brush, on ? White(0.08) : White(0), Hover);
        }

        // While focused the brush already shows the hover shade, so entering and leaving only
        // record the pointer state.
        control.PointerEntered += (_, _) => { over = true; if (control.FocusState == FocusState.Unfocused) Tint(brush, White(0.08), Hover); };
        control.PointerExited += (_, _) => { over = false; if (control.FocusState == FocusState.Unfocused) Tint(brush, White(0), Hover); };
        control.PointerPressed += (_, _) => { pressed = true; Tint(brush, White(0.15), Hover); };
        control.PointerReleased += (_, _) => { pressed = false; Update(); };
        control.PointerCaptureLost += (_, _) => { pressed = false; Update(); };
        // While the pointer is down the pressed shade is kept; release or capture loss recomputes
        // from hover and focus.
        control.GotFocus += (_, _) => { if (!pressed) Tint(brush, White(0.08), Hover); };
        control.LostFocus += (_, _) => Update();
    }

    /// <summary>
    /// Focus wins over hover: accent brand at alpha 140 (0.55 × 255 = 140.25, rounded) when
    /// focused, primary border under the pointer, subtle otherwise. hoverHost lets a larger element
    /// supply pointer tracking.
    /// </summary>
    public static Action AttachFieldChrome(Control field, UIElement hoverHost = null)
    {
        Color idle = AppTheme.Border.Subtle;
        Color hover = AppTheme.Border.Primary;

        Color focus = Color.FromArgb((byte)Math.Clamp((int)Math.Round(0.55 * 255), 0, 255),
                                  AppTheme.Accent.Brand.R, AppTheme.Accent.Brand.G, AppTheme.Accent.Brand.B);

        SolidColorBrush brush = new SolidColorBrush(idle);

        field.BorderBrush = brush;

        // Pointing the template's per-state border resources at the same brush makes every visual
        // state show the colour this method drives.
        field.Resources["TextControlBorderBrush"] = brush;
        field.Resources["TextControlBorderBrushPointerOver"] = brush;
        field.Resources["TextControlBorderBrushFocused"] = brush;
        field.Resources["TextControlBorderBrushDisabled"] = brush;

        FieldChrome chrome = new FieldChrome();

        void Update()
        {
            Color color = chrome.Focused ? focus : chrome.PointerOver ? hover : idle;
            Tint(brush, color, Hover);
        }

        UIElement area = hoverHost ?? field;

        // While focused, hover changes are only recorded; LostFocus's Update then shows the right
        // colour.
        area.PointerEntered += (_, _) => { chrome.PointerOver = true; if (!chrome.Focused) Update(); };
        area.PointerExited += (_, _) => { chrome.PointerOver = false; if (!chrome.Focused) Update(); };
        field.GotFocus += (_, _) => { chrome.Focused = true; Update(); };
        field.LostFocus += (_, _) => { chrome.Focused = false; Update(); };

        // The flash tints to the timecode accent, then back to the colour matching hover and focus
        // at the moment the flash started; with animations off it does nothing.
        return () =>
        {
            if (ReduceMotion)
            {
                return;
            }

            Color back = chrome.Focused ? focus : chrome.PointerOver ? hover : idle;

            Tint(brush, AppTheme.Accent.Timecode, Hover, () => Tint(brush, back, Hover));
        };
    }

    /// <summary>
    /// Same flash pattern for a swatch border, always returning to the primary border colour.
    /// </summary>
    public static Action AttachCommitFlash(Border swatch)
    {
        Color idle = AppTheme.Border.Primary;

        SolidColorBrush brush = new SolidColorBrush(idle);

        swatch.BorderBrush = brush;

        return () =>
        {
            if (ReduceMotion)
            {
                return;
            }

            Tint(brush, AppTheme.Accent.Timecode, Hover, () => Tint(brush, idle, Hover));
        };
    }

    /// <summary>
    /// Animates from whatever opacity the element has to 1, so callers lower it first for a visible
    /// fade.
    /// </summary>
    public static void FadeIn(UIElement element)
    {
        TimeSpan duration = Effective(Transition);

        if (duration <= TimeSpan.Zero)
        {
            element.Opacity = 1;
            return;
        }

        StopStoryboard(element);

        Storyboard sb = new Storyboard();

        DoubleAnimation anim = new DoubleAnimation
        {
            To = 1.0,
            Duration = new Duration(duration),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };

        Storyboard.SetTarget(anim, element);
        Storyboard.SetTargetProperty(anim, "Opacity");
        sb.Children.Add(anim);

        StoryBox box = StoryTable.GetOrCreateValue(element);

        sb.Completed += (_, _) =>
        {
            // Writing 1 as the local value before Stop keeps the element opaque once the
            // storyboard releases Opacity.
            if (ReferenceEquals(box.Storyboard, sb))
            {
                box.Storyboard = null;
                element.Opacity = 1;
                sb.Stop();
            }
        };

        box.Storyboard = sb;
        sb.Begin();
    }

    /// <summary>
    /// The label is semibold in primary text while focus is inside focusScope, normal in secondary
    /// text otherwise; the handlers pass handledEventsToo so they run even when a descendant marks
    /// the focus event handled.
    /// </summary>
    public static void AttachSelectionLabel(TextBlock label, FrameworkElement focusScope)
    {
        Color idle = AppTheme.Text.Secondary;
        Color active = AppTheme.Text.Primary;

        SolidColorBrush brush = new SolidColorBrush(idle);

        label.Foreground = brush;

        void Update(bool on)
        {
            label.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
            Tint(brush, on ? active : idle, Hover);
        }

        // GettingFocus is routed up from the element receiving focus, so this runs for focus
        // arriving at the scope or any element below it.
        focusScope.AddHandler(UIElement.GettingFocusEvent, new Windows.Foundation.TypedEventHandler<UIElement, Microsoft.UI.Xaml.Input.GettingFocusEventArgs>((_, _) =>
        {
            Update(true);
        }), true);

        focusScope.AddHandler(UIElement.LosingFocusEvent, new Windows.Foundation.TypedEventHandler<UIElement, Microsoft.UI.Xaml.Input.LosingFocusEventArgs>((_, args) =>
        {
            DependencyObject next = args.NewFocusedElement;

            // Focus moving between elements inside the scope keeps the label active; a null next
            // element deactivates it.
            if (next != null && IsInside(focusScope, next))
            {
                return;
            }

            Update(false);
        }), true);
    }

    /// <summary>
    /// Walks visual parents upward from node; true if scope is node itself or one of its ancestors.
    /// </summary>
    private static bool IsInside(DependencyObject scope, DependencyObject node)
    {
        DependencyObject cursor = node;

        while (cursor != null)
        {
            if (ReferenceEquals(cursor, scope))
            {
                return true;
            }

            cursor = VisualTreeHelper.GetParent(cursor);
        }

        return false;
    }

    /// <summary>
    /// The natural height at the current width is measured, then Height animates from 0 to it while
    /// opacity goes 0 to 1; on completion Height returns to NaN so later content changes resize it.
    /// </summary>
    private static void Expand(FrameworkElement host, TimeSpan duration)
    {
        host.Visibility = Visibility.Visible;
        host.IsHitTestVisible = true;

        if (duration <= TimeSpan.Zero)
        {
            StopStoryboard(host);

            host.Height = double.NaN;
            host.Opacity = 1;

            return;
        }

        double width = MeasureWidth(host);

        // Clearing any fixed height, including a 0 left by an earlier expand, lets Measure report
        // the natural height.
        host.Height = double.NaN;

        // Infinite available height yields the full desired height at that width: content wrapping
        // to three 20-pixel lines at width 320 gives a target of 60.
        host.Measure(new Windows.Foundation.Size(width, double.PositiveInfinity));

        double target = Math.Max(0, host.DesiredSize.Height);

        host.Height = 0;
        host.Opacity = 0;

        AnimateClip(host, 0, target, 1, duration, () =>
        {
            host.Height = double.NaN;
        });
    }

    private static void Collapse(FrameworkElement host, TimeSpan duration)
    {
        // Hit testing turns off at once so collapsing content cannot be clicked mid-animation.
        host.IsHitTestVisible = false;

        double current = host.ActualHeight;

        // At half a pixel or less, such as an ActualHeight of 0 before layout, there is nothing to
        // animate, so it collapses instantly.
        if (current <= 0.5 || duration <= TimeSpan.Zero)
        {
            StopStoryboard(host);

            host.Visibility = Visibility.Collapsed;
            host.Height = double.NaN;
            host.Opacity = 0;

            return;
        }

        AnimateClip(host, current, 0, 0, duration, () =>
        {
            host.Visibility = Visibility.Collapsed;
            host.Height = double.NaN;
        });
    }

    /// <summary>
    /// A width of 1 or less counts as not laid out; the parent's width is tried next, then 400.
    /// </summary>
    private static double MeasureWidth(FrameworkElement host)
    {
        if (host.ActualWidth > 1)
        {
            return host.ActualWidth;
        }

        if (host.Parent is FrameworkElement parent && parent.ActualWidth > 1)
        {
            return parent.ActualWidth;
        }

        return 400;
    }

    /// <summary>
    /// Height runs explicitly from fromHeight; opacity has only a To, so it starts from the current
    /// opacity. done runs on every completion, while end values are written only if this storyboard
    /// is still current.
    /// </summary>
    private static void AnimateClip(
        FrameworkElement host,
        double fromHeight,
        double toHeight,
        double toOpacity,
        TimeSpan duration,
        Action done)
    {
        StopStoryboard(host);

        QuadraticEase ease = new QuadraticEase { EasingMode = EasingMode.EaseInOut };

        StoryBox box = StoryTable.GetOrCreateValue(host);

        Storyboard sb = new Storyboard();

        DoubleAnimation height = new DoubleAnimation
        {
            From = fromHeight,
            To = toHeight,
            Duration = new Duration(duration),
            EasingFunction = ease
        };

        DoubleAnimation fade = new DoubleAnimation
        {
            To = toOpacity,
            Duration = new Duration(duration),
            EasingFunction = ease
        };

        Storyboard.SetTarget(height, host);
        Storyboard.SetTargetProperty(height, "Height");

        Storyboard.SetTarget(fade, host);
        Storyboard.SetTargetProperty(fade, "Opacity");

        sb.Children.Add(height);
        sb.Children.Add(fade);

        sb.Completed += (_, _) =>
        {
            if (ReferenceEquals(box.Storyboard, sb))
            {
                box.Storyboard = null;
                // End values become local before Stop so the host stays at its final height and
                // opacity; done may then set Height back to NaN.
                host.Height = toHeight;
                host.Opacity = toOpacity;
                sb.Stop();
            }

            done();
        };

        box.Storyboard = sb;
        sb.Begin();
    }

    /// <summary>
    /// then runs after the tint completes, or synchronously when the effective duration is zero.
    /// </summary>
    private static void Tint(SolidColorBrush brush, Color to, TimeSpan duration, Action then = null)
    {
        StopStoryboard(brush);

        duration = Effective(duration);

        if (duration <= TimeSpan.Zero)
        {
            brush.Color = to;
            then?.Invoke();

            return;
        }

        StoryBox box = StoryTable.GetOrCreateValue(brush);

        Storyboard sb = new Storyboard();

        ColorAnimation anim = new ColorAnimation
        {
            To = to,
            Duration = new Duration(duration),
            EnableDependentAnimation = true,
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };

        Storyboard.SetTarget(anim, brush);
        Storyboard.SetTargetProperty(anim, "Color");

        sb.Children.Add(anim);

        // The box is cleared before then runs, so a chained Tint on the same brush finds no
        // current storyboard to stop.
        sb.Completed += (_, _) =>
        {
            if (ReferenceEquals(box.Storyboard, sb))
            {
                box.Storyboard = null;
            }

            then?.Invoke();
        };

        box.Storyboard = sb;
        sb.Begin();
    }

    /// <summary>
    /// All four states of the template's button background and border resources become transparent.
    /// </summary>
    private static void SuppressDefaultChrome(Control control)
    {
        SolidColorBrush transparent = new SolidColorBrush(Colors.Transparent);

        control.Resources["ButtonBackground"] = transparent;
        control.Resources["ButtonBackgroundPointerOver"] = transparent;
        control.Resources["ButtonBackgroundPressed"] = transparent;
        control.Resources["ButtonBackgroundDisabled"] = transparent;
        control.Resources["ButtonBorderBrush"] = transparent;
        control.Resources["ButtonBorderBrushPointerOver"] = transparent;
        control.Resources["ButtonBorderBrushPressed"] = transparent;
        control.Resources["ButtonBorderBrushDisabled"] = transparent;
    }

    /// <summary>
    /// Alpha is round(opacity × 255) clamped to 0–255; 0.08 gives 20.
    /// </summary>
    private static Color White(double opacity)
    {
        return Color.FromArgb((byte)Math.Clamp((int)Math.Round(opacity * 255), 0, 255), 255, 255, 255);
    }

    /// <summary>
    /// Clearing the entry also makes the stopped storyboard's completion handler see it is no
    /// longer current.
    /// </summary>
    private static void StopStoryboard(DependencyObject target)
    {
        if (StoryTable.TryGetValue(target, out StoryBox box) && box.Storyboard is not null)
        {
            box.Storyboard.Stop();
            box.Storyboard = null;
        }
    }

    /// <summary>
    /// Hooked marks callback registration, Generation counts visibility changes and unloads so a
    /// fade can tell it is stale, Duration holds the Fade length, and Last is the visibility most
    /// recently handled.
    /// </summary>
    private sealed class FadeState
    {
        public bool Hooked;

        public int Generation;

        public TimeSpan Duration;

        public Visibility Last;
    }

    /// <summary>
    /// A reference slot so the table and completion closures share one mutable storyboard per
    /// target.
    /// </summary>
    private sealed class StoryBox
    {
        public Storyboard Storyboard;
    }

    /// <summary>
    /// A reference type shared by the field's event handlers and flash action, so all see the same
    /// hover and focus state.
    /// </summary>
    private sealed class FieldChrome
    {
        public bool PointerOver;

        public bool Focused;
    }
}
