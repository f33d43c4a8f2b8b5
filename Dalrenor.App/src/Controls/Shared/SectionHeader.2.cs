using System;
using System.Numerics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Dalrenor.App.Theme;
using Dalrenor.Core.Ui;
using Windows.System;

namespace Dalrenor.App.Controls.Shared;

/// <summary>
/// Collapsible panel section: a chevron header that toggles its content, and an
/// optional in-header on/off <see cref="ToggleSwitch"/>.
///
/// The whole header row is the toggle button. The state is restored from / saved
/// to <see cref="SectionExpandState"/> keyed by <see cref="SectionId"/>.
/// </summary>
public sealed class SectionHeader : UserControl
{
    public SectionHeader()
    {
        // Chevron + title, laid out as the clickable row.
        var row = new Grid { ColumnSpacing = 6 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        Grid.SetColumn(_chevron, 0);
        Grid.SetColumn(_title, 1);
        row.Children.Add(_chevron);
        row.Children.Add(_title);

        _headerButton = new Button
        {
            Content = row,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = null,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 4, 0, 4),
        };
        // The whole header row is one Button, so mouse, Enter and Space all toggle the section
        // through Click.
        _headerButton.Click += (_, _) => IsExpanded = !IsExpanded;

        // Header button stretches; toggle sits at the trailing edge only when shown.
        var headerGrid = new Grid { ColumnSpacing = 6 };
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_headerButton, 0);
        Grid.SetColumn(_toggle, 1);
        headerGrid.Children.Add(_headerButton);
        headerGrid.Children.Add(_toggle);

        _toggle.Toggled += OnToggled;

        Motion.AttachHoverFill(_headerButton);

        _chevron.RotationTransition = Motion.Scalar(Motion.Transition);
        // Rotation pivots on CenterPoint, which needs the measured size. A zero size, seen before
        // layout, is skipped so the pivot is not placed at the corner.
        _chevron.SizeChanged += (_, _) =>
        {
            var w = (float)_chevron.ActualWidth;
            var h = (float)_chevron.ActualHeight;
            if (w > 0 && h > 0)
                _chevron.CenterPoint = new Vector3(w / 2f, h / 2f, 0f);
        };

        _clipHost.Child = _body;
        _clipHost.HorizontalAlignment = HorizontalAlignment.Stretch;

        _root = new StackPanel { Spacing = 2 };
        _root.Children.Add(headerGrid);
        _root.Children.Add(_clipHost);

        Content = _root;
        // The UserControl itself takes no focus. Focus goes to the header button and the switch
        // inside it.
        IsTabStop = false;
        Loaded += OnLoaded;
    }

    private readonly Button _headerButton;
    private readonly StackPanel _root;
    private readonly FluentIcon _chevron = FluentPath.At(Icons.ChevronDown, 14, AppTheme.Text.TertiaryBrush);
    private readonly TextBlock _title = new()
    {
        FontSize = 13,
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        Foreground = AppTheme.Text.PrimaryBrush,
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly ToggleSwitch _toggle = new()
    {
        MinWidth = 0,
        VerticalAlignment = VerticalAlignment.Center,
        Visibility = Visibility.Collapsed,
    };
    private readonly ContentPresenter _body = new();
    private readonly Border _clipHost = new();
    /// <summary>
    /// True while ApplyHeader is pushing property values into _toggle.
    /// </summary>
    private bool _syncingToggle;
    /// <summary>
    /// Starts true to match the IsExpanded default.
    /// </summary>
    private bool _visualExpanded = true;
    private bool _motionReady;

    // ButtonBase.Click is the native activation event (button, Enter, Space).
    // `.IsOnChanged +=` subscribes to the plain CLR event declared on this class.

    #region Dependency properties

    public static readonly DependencyProperty SectionIdProperty = DependencyProperty.Register(
        nameof(SectionId), typeof(string), typeof(SectionHeader), new PropertyMetadata(null));

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(SectionHeader),
        new PropertyMetadata("", (d, _) => ((SectionHeader)d).ApplyHeader()));

    public static readonly DependencyProperty SectionContentProperty = DependencyProperty.Register(
        nameof(SectionContent), typeof(object), typeof(SectionHeader),
        new PropertyMetadata(null, (d, e) => ((SectionHeader)d)._body.Content = e.NewValue));

    public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register(
        nameof(IsExpanded), typeof(bool), typeof(SectionHeader),
        new PropertyMetadata(true, (d, _) => ((SectionHeader)d).ApplyExpanded(remember: true)));

    public static readonly DependencyProperty HasToggleProperty = DependencyProperty.Register(
        nameof(HasToggle), typeof(bool), typeof(SectionHeader),
        new PropertyMetadata(false, (d, _) => ((SectionHeader)d).ApplyHeader()));

    public static readonly DependencyProperty IsOnProperty = DependencyProperty.Register(
        nameof(IsOn), typeof(bool), typeof(SectionHeader),
        new PropertyMetadata(true, (d, _) => ((SectionHeader)d).ApplyHeader()));

    public static readonly DependencyProperty ToggleOnContentProperty = DependencyProperty.Register(
        nameof(ToggleOnContent), typeof(string), typeof(SectionHeader),
        new PropertyMetadata(null, (d, _) => ((SectionHeader)d).ApplyHeader()));

    public static readonly DependencyProperty ToggleOffContentProperty = DependencyProperty.Register(
        nameof(ToggleOffContent), typeof(string), typeof(SectionHeader),
        new PropertyMetadata(null, (d, _) => ((SectionHeader)d).ApplyHeader()));

    public string? SectionId { get => (string?)GetValue(SectionIdProperty); set => SetValue(SectionIdProperty, value); }
    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public object? SectionContent { get => GetValue(SectionContentProperty); set => SetValue(SectionContentProperty, value); }
    public bool IsExpanded { get => (bool)GetValue(IsExpandedProperty); set => SetValue(IsExpandedProperty, value); }
    public bool HasToggle { get => (bool)GetValue(HasToggleProperty); set => SetValue(HasToggleProperty, value); }
    public bool IsOn { get => (bool)GetValue(IsOnProperty); set => SetValue(IsOnProperty, value); }
    public string? ToggleOnContent { get => (string?)GetValue(ToggleOnContentProperty); set => SetValue(ToggleOnContentProperty, value); }
    public string? ToggleOffContent { get => (string?)GetValue(ToggleOffContentProperty); set => SetValue(ToggleOffContentProperty, value); }

    #endregion

    public event EventHandler<bool>? IsOnChanged;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Restore remembered state on first attach (remembered wins over the
        // parameter — last-set-wins). Skip the write-back when there is no change.
        var remembered = SectionExpandState.IsExpanded(SectionId, IsExpanded);
        // Write back only on a real change. Setting IsExpanded fires the property callback, which
        // applies the visual state; values are saved only after load. With no change the callback
        // would not fire, so the visual state is applied here directly, without saving it.
        if (remembered != IsExpanded)
            IsExpanded = remembered;
        else
            ApplyExpanded(remember: false);
        ApplyHeader();
        // Set only after the first apply, so the restore in OnLoaded is never animated.
        _motionReady = true;
    }

    private void OnToggled(object sender, RoutedEventArgs e)
    {
        if (_syncingToggle) return;
        // IsOn is set before the event is raised, so handlers read the new value.
        IsOn = _toggle.IsOn;
        IsOnChanged?.Invoke(this, IsOn);
    }

    private void ApplyExpanded(bool remember)
    {
        var expanded = IsExpanded;
        // Until the control has loaded, always apply the state, without animating. This makes the
        // first layout snap to the restored state. After load, the state is applied only when it
        // differs from what is shown, and the change is animated.
        if (expanded != _visualExpanded || !_motionReady)
        {
            Motion.SetExpanded(_clipHost, expanded, animate: _motionReady);
            // The transition is reassigned before each rotation so that the rotation is animated.
            // 0 degrees points down (expanded) and -90 points right (collapsed).
            _chevron.RotationTransition = Motion.Scalar(Motion.Transition);
            _chevron.Rotation = expanded ? 0 : -90;
            _visualExpanded = expanded;
        }

        // Screen readers hear the state with the title, for example "Layers, collapsed". This is
        // refreshed on every apply.
        AutomationProperties.SetName(_headerButton, $"{Title}, {(expanded ? "expanded" : "collapsed")}");

        if (remember && _motionReady)
            SectionExpandState.SetExpanded(SectionId, expanded);
    }

    private void ApplyHeader()
    {
        _title.Text = Title ?? "";
        _toggle.Visibility = HasToggle ? Visibility.Visible : Visibility.Collapsed;
        if (HasToggle)
        {
            // _syncingToggle stops OnToggled from treating this programmatic update as a user
            // change. Without it, setting _toggle.IsOn would write IsOn back and raise IsOnChanged
            // in a loop.
            _syncingToggle = true;
            _toggle.IsOn = IsOn;
            _toggle.OnContent = ToggleOnContent;
            _toggle.OffContent = ToggleOffContent;
            _syncingToggle = false;
            // With no on-label, the switch has no visible text, so it gets its name and tooltip
            // from the title.
            if (ToggleOnContent is null)
            {
                AutomationProperties.SetName(_toggle, $"Enable {Title}");
                ToolTipService.SetToolTip(_toggle, $"Enable {Title}");
            }
        }

        // A section without a toggle is always active. With a toggle, the body is dimmed and
        // ignores input while IsOn is false, but it keeps its expanded or collapsed state.
        var active = !HasToggle || IsOn;
        _body.Opacity = active ? 1 : 0.55;
        _body.IsHitTestVisible = active;
        // A Title change updates the automation name, so the expand state is reapplied. remember
        // is false because only a user or property change of IsExpanded is saved.
        ApplyExpanded(remember: false);
    }

    // Arrow keys move between expanded/collapsed (tree-like pattern).
    protected override void OnKeyDown(KeyRoutedEventArgs e)
    {
        // Left only collapses and Right only expands, and only for keys from the header. Keys that
        // cause no change go to the base handler, so the event is not swallowed.
        var fromHeader = e.OriginalSource == _headerButton || e.OriginalSource == _toggle;
        if (fromHeader && e.Key == VirtualKey.Left && IsExpanded)
        {
            IsExpanded = false;
            e.Handled = true;
        }
        else if (fromHeader && e.Key == VirtualKey.Right && !IsExpanded)
        {
            IsExpanded = true;
            e.Handled = true;
        }
        else
        {
            base.OnKeyDown(e);
        }
    }
}
