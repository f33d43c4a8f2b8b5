/*
 * Builds a collapsible section. A header button with a chevron and title flips IsExpanded, an
 * optional ToggleSwitch on the right drives IsOn, and SectionContent sits inside a clip host that
 * Motion.SetExpanded opens or closes. The expanded state is stored per SectionId through
 * SectionExpandState: changes to IsExpanded are written there, and OnLoaded reads it back once.
 * Every property change funnels into ApplyHeader or ApplyExpanded, which rebuild the visuals from
 * the current values. _visualExpanded and _motionReady stop the body from animating before load or
 * re-animating without a change. _syncingToggle stops a programmatic update of the switch from
 * echoing back as a user toggle.
 */
using System;
using System.Numerics;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Dalrenor.App.Theme;
using Dalrenor.Core.Ui;
using Windows.System;

namespace Dalrenor.App.Controls.Shared;

/// <summary>
/// Title-only collapsible group header. One instance per group (no per-item
/// state, so the cost is a single header even on a long list page) that shows
/// or collapses a child list with a very subtle slideDown -- causal motion on
/// the one element that changed, native composition, no third-party animation.
/// </summary>
public sealed class SectionHeader : UserControl
{
    /// <summary>
    /// Key for the remembered expanded state; it is only read in OnLoaded, so changing it after
    /// load does not restore a different state.
    /// </summary>
    public static readonly DependencyProperty SectionIdProperty = DependencyProperty.Register(
        nameof(SectionId), typeof(string), typeof(SectionHeader), new PropertyMetadata(null));

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(SectionHeader),
        new PropertyMetadata(string.Empty, static (d, _) => ((SectionHeader)d).ApplyHeader()));

    /// <summary>
    /// The content goes straight into the presenter inside the clip host, with no wrapping.
    /// </summary>
    public static readonly DependencyProperty SectionContentProperty = DependencyProperty.Register(
        nameof(SectionContent), typeof(object), typeof(SectionHeader),
        new PropertyMetadata(null, static (d, e) => ((SectionHeader)d)._body.Content = e.NewValue));

    /// <summary>
    /// Default true. Any change after load, whether from a click, a key or a binding, runs
    /// ApplyExpanded with remember true, so the new value is written for SectionId.
    /// </summary>
    public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register(
        nameof(IsExpanded), typeof(bool), typeof(SectionHeader),
        new PropertyMetadata(true, static (d, _) =>
        {
            var header = (SectionHeader)d;
            header.ApplyExpanded(remember: header._motionReady);
        }));

    public static readonly DependencyProperty HasToggleProperty = DependencyProperty.Register(
        nameof(HasToggle), typeof(bool), typeof(SectionHeader),
        new PropertyMetadata(false, static (d, _) => ((SectionHeader)d).ApplyHeader()));

    /// <summary>
    /// Defaults to on, so a section that gains a switch starts enabled and undimmed.
    /// </summary>
    public static readonly DependencyProperty IsOnProperty = DependencyProperty.Register(
        nameof(IsOn), typeof(bool), typeof(SectionHeader),
        new PropertyMetadata(true, static (d, _) => ((SectionHeader)d).ApplyHeader()));

    public static readonly DependencyProperty ToggleOnContentProperty = DependencyProperty.Register(
        nameof(ToggleOnContent), typeof(string), typeof(SectionHeader),
        new PropertyMetadata(null, static (d, _) => ((SectionHeader)d).ApplyHeader()));

    public static readonly DependencyProperty ToggleOffContentProperty = DependencyProperty.Register(
        nameof(ToggleOffContent), typeof(string), typeof(SectionHeader),
        new PropertyMetadata(null, static (d, _) => ((SectionHeader)d).ApplyHeader()));

    /// <summary>
    /// The chevron points down when expanded and is rotated -90 degrees to point right when
    /// collapsed.
    /// </summary>
    private readonly FluentIcon _chevron = FluentPath.At(Icons.ChevronDown, 14, AppTheme.Text.TertiaryBrush);
    private readonly TextBlock _title = new()
    {
        FontSize = 13,
        FontWeight = FontWeights.SemiBold,
        Foreground = AppTheme.Text.PrimaryBrush,
        VerticalAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// MinWidth 0 drops the switch's built-in minimum width, so the Auto column takes only what the
    /// switch needs and the title keeps the rest.
    /// </summary>
    private readonly ToggleSwitch _toggle = new()
    {
        MinWidth = 0,
        VerticalAlignment = VerticalAlignment.Center,
        Visibility = Visibility.Collapsed,
    };
    private readonly ContentPresenter _body = new();
    // The body slides inside a height-animating clip host (Motion.SetExpanded)
    // rather than flipping Visibility -- one element, causal height change.
    private readonly Microsoft.UI.Xaml.Controls.Border _clipHost = new();
    private readonly Button _headerButton;
    private readonly StackPanel _root;
    /// <summary>
    /// True only while ApplyHeader writes to _toggle, so OnToggled can ignore the Toggled events
    /// those writes raise.
    /// </summary>
    private bool _syncingToggle;
    /// <summary>
    /// Starts true to match IsExpanded's default, so an unchanged default is not counted as a
    /// change.
    /// </summary>
    private bool _visualExpanded = true;
    /// <summary>
    /// False until the first load finishes. Before that, ApplyExpanded always reapplies and
    /// SetExpanded is told not to animate.
    /// </summary>
    private bool _motionReady;

    public SectionHeader()
    {
        var content = new Grid { ColumnSpacing = 6 };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(_chevron, 0);
        Grid.SetColumn(_title, 1);
        content.Children.Add(_chevron);
        content.Children.Add(_title);

        _headerButton = new Button
        {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = null,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 4, 0, 4),
        };
        // The click only flips the property; the property callback does the visual work and stores
        // the state.
        _headerButton.Click += (_, _) => IsExpanded = !IsExpanded;

        var row = new Grid { ColumnSpacing = 6 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_headerButton, 0);
        Grid.SetColumn(_toggle, 1);
        row.Children.Add(_headerButton);
        row.Children.Add(_toggle);

        _toggle.Toggled += OnToggled;

        Motion.AttachHoverFill(_headerButton);
        _chevron.RotationTransition = Motion.Scalar(Motion.Transition);
        // Rotation turns around CenterPoint, so the pivot is re-centred whenever the size changes,
        // e.g. 14x14 gives (7, 7, 0). A zero size before layout is skipped.
        _chevron.SizeChanged += (_, _) =>
        {
            var w = (float)_chevron.ActualWidth;
            var h = (float)_chevron.ActualHeight;
            if (w > 0 && h > 0)
            {
                _chevron.CenterPoint = new Vector3(w / 2, h / 2, 0);
            }
        };

        _clipHost.Child = _body;
        // Stretch like the header row above it, so a header-width body keeps
        // its alignment with the chevron's text edge.
        _clipHost.HorizontalAlignment = HorizontalAlignment.Stretch;

        _root = new StackPanel { Spacing = 2 };
        _root.Children.Add(row);
        _root.Children.Add(_clipHost);
        Content = _root;
        // The control itself takes no focus; Tab goes to the header button and the switch inside
        // it.
        IsTabStop = false;

        // Restoring waits for Loaded, when values set in markup such as SectionId and IsExpanded
        // are in place.
        Loaded += OnLoaded;
    }

    public event System.EventHandler<bool>? IsOnChanged;

    public string? SectionId
    {
        get => (string?)GetValue(SectionIdProperty);
        set => SetValue(SectionIdProperty, value);
    }

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public object? SectionContent
    {
        get => GetValue(SectionContentProperty);
        set => SetValue(SectionContentProperty, value);
    }

    public bool IsExpanded
    {
        get => (bool)GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    public bool HasToggle
    {
        get => (bool)GetValue(HasToggleProperty);
        set => SetValue(HasToggleProperty, value);
    }

    public bool IsOn
    {
        get => (bool)GetValue(IsOnProperty);
        set => SetValue(IsOnProperty, value);
    }

    public string? ToggleOnContent
    {
        get => (string?)GetValue(ToggleOnContentProperty);
        set => SetValue(ToggleOnContentProperty, value);
    }

    public string? ToggleOffContent
    {
        get => (string?)GetValue(ToggleOffContentProperty);
        set => SetValue(ToggleOffContentProperty, value);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Asks for the stored value, passing the current IsExpanded as the fallback.
        var remembered = SectionExpandState.IsExpanded(SectionId, IsExpanded);
        // If the stored value differs, assigning IsExpanded runs the callback, which applies it.
        // Otherwise ApplyExpanded applies without writing. Both happen with
        // _motionReady false, so the body snaps into place without sliding.
        if (remembered != IsExpanded)
        {
            IsExpanded = remembered;
        }
        else
        {
            ApplyExpanded(remember: false);
        }

        // ApplyHeader ends by calling ApplyExpanded again, still unanimated because _motionReady
        // is only set after it.
        ApplyHeader();
        _motionReady = true;
    }

    private void OnToggled(object sender, RoutedEventArgs e)
    {
        if (_syncingToggle)
        {
            return;
        }
        // Writing IsOn runs ApplyHeader, which sets the switch again under the guard. IsOnChanged
        // fires only from this user path, not when IsOn is set in code.
        IsOn = _toggle.IsOn;
        IsOnChanged?.Invoke(this, IsOn);
    }

    private void ApplyExpanded(bool remember)
    {
        var expanded = IsExpanded;
        // Visuals are redone only when the state changed or before load. For example, a Title
        // change after load with the same state only refreshes the automation name below.
        if (expanded != _visualExpanded || !_motionReady)
        {
            // Animates only once the control has loaded; earlier calls set the height directly.
            Motion.SetExpanded(_clipHost, expanded, _motionReady);
            _chevron.RotationTransition = Motion.Scalar(Motion.Transition);
            // Collapsed turns the chevron from down to right.
            _chevron.Rotation = expanded ? 0 : -90;
            _visualExpanded = expanded;
        }

        // The header button's automation name carries the expanded state
        // after the title.
        AutomationProperties.SetName(_headerButton,
            $"{Title}, {(expanded ? "expanded" : "collapsed")}");

        // Only the IsExpanded callback passes true; calls from OnLoaded and ApplyHeader just
        // redraw.
        if (remember)
        {
            SectionExpandState.SetExpanded(SectionId, expanded);
        }
    }

    private void ApplyHeader()
    {
        // A null Title shows as empty text.
        _title.Text = Title ?? string.Empty;

        _toggle.Visibility = HasToggle ? Visibility.Visible : Visibility.Collapsed;
        if (HasToggle)
        {
            // Setting _toggle.IsOn raises Toggled, so the guard keeps OnToggled from treating this
            // as a user change.
            _syncingToggle = true;
            _toggle.IsOn = IsOn;
            _toggle.OnContent = ToggleOnContent;
            _toggle.OffContent = ToggleOffContent;
            _syncingToggle = false;

            // With no on text, the switch takes its name and tooltip from the title, e.g. Title
            // "Seed" gives "Enable Seed". When ToggleOnContent is set, the name is left to the
            // switch.
            if (ToggleOnContent is null)
            {
                AutomationProperties.SetName(_toggle, $"Enable {Title}");
                ToolTipService.SetToolTip(_toggle, $"Enable {Title}");
            }
        }

        // Body is only meaningful when the section itself is "on".
        var bodyOn = !HasToggle || IsOn;
        // A switched-off section stays visible but is dimmed to 55% and ignores pointer hits. A
        // section without a switch always counts as on.
        _body.Opacity = bodyOn ? 1.0 : 0.55;
        _body.IsHitTestVisible = bodyOn;

        // Keeps the header's automation name in step with Title changes.
        ApplyExpanded(remember: false);
    }

    protected override void OnKeyDown(KeyRoutedEventArgs e)
    {
        // Left collapses and Right expands, each only when the state would change. Any other key,
        // or one that would change nothing, goes to the base handling. Keys from the body are not
        // used.
        var fromHeader = e.OriginalSource == _headerButton || e.OriginalSource == _toggle;
        if (fromHeader && e.Key == VirtualKey.Left && IsExpanded)
        {
            IsExpanded = false;
            e.Handled = true;
            return;
        }
        if (fromHeader && e.Key == VirtualKey.Right && !IsExpanded)
        {
            IsExpanded = true;
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }
}
