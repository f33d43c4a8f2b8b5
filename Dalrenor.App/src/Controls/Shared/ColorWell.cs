/*
 * Presents a colour as a swatch button whose flyout holds a picker and a hex box, and keeps all of
 * them in step with the ColorValue dependency property. Every write to ColorValue runs Sync, which
 * repaints the swatch, picker, hex text and labels under _syncing, so the events those writes
 * raise are dropped. User edits from the picker, live hex typing, Return and focus loss all pass
 * through Commit. Commit stores the value, raises ColorChanged only when the hex form changed, and
 * marks the session dirty. Opening the flyout clears that mark, and Return or the flyout's close
 * raise CommitRequested once if it is set.
 */
namespace Dalrenor.App.Controls.Shared;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.App.Theme;
using Dalrenor.Core.Ui;

/// <summary>
/// A colour button: a swatch (and optionally its hex value) that opens a flyout holding a
/// <c>Microsoft.UI.Xaml.Controls.ColorPicker</c> with alpha enabled and a hex text box below it.
/// <list type="bullet">
/// <item>Every changed value raises <see cref="ColorChanged"/> at once - picker moves, complete hex
/// strings while typing, and the hex box on Return or focus loss.</item>
/// <item><see cref="CommitRequested"/> is raised once per editing session - on Return or when the
/// flyout closes - and only if the colour actually changed since the flyout opened.</item>
/// </list>
/// Programmatic updates go through <c>Sync</c>, which ignores the events its own writes raise.
/// </summary>
public sealed class ColorWell : UserControl
{
    /// <summary>The colour changed through the user's edit.</summary>
    public event EventHandler<Dalrenor.Core.Models.TextStyle.RGBA> ColorChanged;

    /// <summary>The user finished one editing session that changed the colour.</summary>
    public event EventHandler CommitRequested;

    private readonly Microsoft.UI.Xaml.Controls.Button _button;

    private readonly Microsoft.UI.Xaml.Controls.Border _swatch = new()
    {
        Width = 28,
        Height = 20,
        CornerRadius = new CornerRadius(4),
        BorderThickness = new Thickness(1),
        BorderBrush = AppTheme.Border.PrimaryBrush,
    };

    private readonly Microsoft.UI.Xaml.Controls.TextBlock _valueLabel = new()
    {
        FontSize = 13,
        Foreground = AppTheme.Text.SecondaryBrush,
        VerticalAlignment = VerticalAlignment.Center,
        Visibility = Visibility.Collapsed,
    };

    /// <summary>
    /// The picker's own hex and channel inputs are off; typed values go through _hex instead.
    /// </summary>
    private readonly Microsoft.UI.Xaml.Controls.ColorPicker _picker = new()
    {
        IsAlphaEnabled = true,
        IsHexInputVisible = false,
        IsColorChannelTextInputVisible = false,
        ColorSpectrumShape = ColorSpectrumShape.Box,
        ColorSpectrumComponents = ColorSpectrumComponents.SaturationValue,
    };

    private readonly Microsoft.UI.Xaml.Controls.TextBox _hex = new()
    {
        FontSize = 12,
        PlaceholderText = "#RRGGBB",
        Header = "Hex",
        Margin = new Thickness(0, 6, 0, 0),
    };

    /// <summary>Whether the hex value is shown beside the swatch.</summary>
    public bool ShowValue
    {
        get => _valueLabel.Visibility == Visibility.Visible;
        set => _valueLabel.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public Dalrenor.Core.Models.TextStyle.RGBA ColorValue
    {
        get => (Dalrenor.Core.Models.TextStyle.RGBA)GetValue(ColorValueProperty);
        set => SetValue(ColorValueProperty, value);
    }

    public string Purpose
    {
        get => (string)GetValue(PurposeProperty);
        set => SetValue(PurposeProperty, value);
    }

    public string Hex
    {
        // A null ColorValue reads as the opaque white default, so Hex always has a string to
        // compare.
        get => Dalrenor.Core.Session.TextClipCommands.ToHexColor(ColorValue ?? Opaque());
    }

    /// <summary>
    /// All four channels at 1, which is opaque white; this is what is shown and formatted while
    /// ColorValue is null.
    /// </summary>
    private static Dalrenor.Core.Models.TextStyle.RGBA Opaque() => new() { R = 1, G = 1, B = 1, A = 1 };

    /// <summary>
    /// A change is judged on the hex text rather than the channel doubles, so two values that
    /// format to the same hex raise nothing and leave the session clean.
    /// </summary>
    private void Commit(Dalrenor.Core.Models.TextStyle.RGBA value)
    {
        var before = Hex;
        // The property's change callback runs Sync, which repaints the swatch and picker before
        // the events below fire.
        ColorValue = value;
        if (!string.Equals(before, Hex, StringComparison.Ordinal))
        {
            _dirtySinceOpen = true;
            ColorChanged?.Invoke(this, value);
            // Typing in the hex box reports live but skips the flash; Return or the flyout's
            // close banks the edit.
            if (!_liveHexTyping)
            {
                _flashCommit();
            }
        }
    }

    /// <summary>
    /// True only while a typed hex is being committed; Sync then leaves the box text alone, and
    /// Commit skips the flash.
    /// </summary>
    private bool _liveHexTyping;

    // Whether a changed value landed since the flyout last opened.
    private bool _dirtySinceOpen;

    /// <summary>
    /// Commits a hand-typed hex value, but only once the input is complete (6 or 8 digits): every
    /// keystroke otherwise cascades into a parse, a repaint, and possibly a sync that rewrites the
    /// field while the user is mid-word. Parse failures stay silent.
    /// </summary>
    private void OnHexTextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
    {
        // Only the user's keystrokes commit: Sync's own Text writes, and text set while the box
        // is unfocused, are ignored.
        if (_syncing || _hex.FocusState == FocusState.Unfocused)
        {
            return;
        }

        // Example: " #1a2b3c " trims to "#1a2b3c", which leaves 6 digits and goes on to a parse;
        // "#1a2b" has 4 digits and waits for more keys.
        var text = _hex.Text?.Trim() ?? "";
        var digits = text.StartsWith('#') ? text[1..] : text;
        if (digits.Length != 6 && digits.Length != 8)
        {
            return;
        }
        try
        {
            // A parse failure arrives either as null or as a FormatException, and both are ignored
            // while typing.
            var color = Dalrenor.Core.Session.TextClipCommands.ParseHexColor(text);
            if (color is null)
            {
                return;
            }

            // Marked as live typing, so the box keeps the user's text and no flash plays.
            _liveHexTyping = true;
            try
            {
                Commit(color);
            }
            finally
            {
                // Cleared in finally, so a throwing ColorChanged handler cannot leave later syncs
                // unable to rewrite the box.
                _liveHexTyping = false;
            }
        }
        catch (FormatException)
        {
        }
    }

    // Return ends the editing session: it commits the box and banks the session's edits once.
    private void OnHexKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter)
        {
            return;
        }

        // The box is committed before the dirty flag is checked, so a value typed just before
        // Return is part of the banked session.
        CommitHex();
        if (_dirtySinceOpen)
        {
            // Clearing the flag stops the flyout's later close from banking the same edits again.
            _dirtySinceOpen = false;
            CommitRequested?.Invoke(this, EventArgs.Empty);
        }
        e.Handled = true;
    }

    // Commits whatever complete hex is in the box, raising the one change event through Commit's
    // changed-check. Unparseable: re-sync (the revert path) and stay silent.
    private void CommitHex()
    {
        // Skipped while Sync is writing the controls.
        if (_syncing)
        {
            return;
        }
        try
        {
            var color = Dalrenor.Core.Session.TextClipCommands.ParseHexColor(_hex.Text);
            if (color is not null)
            {
                Commit(color);
            }
            else
            {
                // An unparseable box is rewritten with the current value, which reverts the user's
                // text.
                Sync();
            }
        }
        catch (FormatException)
        {
            Sync();
        }
    }

    /// <summary>
    /// Every change of ColorValue, whether from code or from Commit, reaches Sync.
    /// </summary>
    public static readonly DependencyProperty ColorValueProperty =
        DependencyProperty.Register(nameof(ColorValue), typeof(Dalrenor.Core.Models.TextStyle.RGBA), typeof(ColorWell),
            new PropertyMetadata(null, (d, e) => ((ColorWell)d).Sync()));

    /// <summary>
    /// Purpose feeds the button's name, its tooltip and the hex box's name, so changing it re-syncs
    /// as well.
    /// </summary>
    public static readonly DependencyProperty PurposeProperty =
        DependencyProperty.Register(nameof(Purpose), typeof(string), typeof(ColorWell),
            new PropertyMetadata("Color", (d, e) => ((ColorWell)d).Sync()));

    public ColorWell()
    {
        _button = new Microsoft.UI.Xaml.Controls.Button
        {
            Content = new Microsoft.UI.Xaml.Controls.StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _swatch, _valueLabel } },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(2),
            MinWidth = 0,
            MinHeight = 0,
            CornerRadius = new CornerRadius(4),
        };

        var body = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 4 };
        body.Children.Add(_picker);
        body.Children.Add(_hex);
        // Scrolls inside itself when the window is shorter than the picker.
        var scroller = new Microsoft.UI.Xaml.Controls.ScrollViewer
        {
            Content = body,
            HorizontalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto,
        };
        var flyout = new Microsoft.UI.Xaml.Controls.Flyout { Content = scroller };
        WindowPopout.AttachFlyout(flyout, _button, scroller, PopoutSide.Bottom, PopoutAlignment.Center);
        // One editing session per opening of the flyout: it banks once, and only if the colour changed.
        flyout.Opened += (_, _) => { _dirtySinceOpen = false; };
        flyout.Closed += (_, _) =>
        {
            // Commits what is still in the hex box first, then banks the session if anything changed.
            CommitHex();
            if (_dirtySinceOpen)
            {
                _dirtySinceOpen = false;
                CommitRequested?.Invoke(this, EventArgs.Empty);
            }
        };
        _button.Flyout = flyout;

        _picker.ColorChanged += OnPickerChanged;
        // The hex box commits while typing, on Return, and when it loses focus.
        _hex.TextChanged += OnHexTextChanged;
        _hex.KeyDown += OnHexKeyDown;
        // On focus loss, a complete value in the box is committed, and anything unparseable is
        // reverted by CommitHex's resync.
        _hex.LostFocus += (_, _) => CommitHex();
        Content = _button;
        IsTabStop = false;
        Motion.AttachHoverFill(_button);
        // _flashCommit is assigned here, before any user edit can reach Commit, which calls it.
        _flashCommit = Motion.AttachCommitFlash(_swatch);
        // Paints the null-value default: opaque white, with the accessible names built from the
        // default Purpose "Color".
        Sync();
    }

    // The swatch's flash after a changed value lands.
    private Action _flashCommit;

    /// <summary>
    /// Set for the length of Sync; the picker and hex handlers return early while it holds.
    /// </summary>
    private bool _syncing;

    private void OnPickerChanged(
        Microsoft.UI.Xaml.Controls.ColorPicker sender,
        Microsoft.UI.Xaml.Controls.ColorChangedEventArgs args)
    {
        // Setting _picker.Color inside Sync raises this event, and returning here stops that write
        // being committed back. Byte channels are scaled to 0..1, so 128 becomes 128 / 255 ≈
        // 0.502.
        if (_syncing)
        {
            return;
        }
        // Each picker change is committed on its own, synchronously.
        Commit(new Dalrenor.Core.Models.TextStyle.RGBA
        {
            R = args.NewColor.R / 255.0,
            G = args.NewColor.G / 255.0,
            B = args.NewColor.B / 255.0,
            A = args.NewColor.A / 255.0,
        });
    }

    // Writes the current colour into the swatch, the picker, the hex box and the labels.
    private void Sync()
    {
        // Example: 0.5 × 255 = 127.5, which Math.Round takes to 128 because it rounds halves to
        // even; values outside 0..1 clamp, so 1.2 gives 255.
        static byte Channel(double v) => (byte)Math.Clamp((int)Math.Round(v * 255), 0, 255);

        _syncing = true; // also gates TextChanged while the Text writes below raise it
        var rgba = ColorValue ?? Opaque();
        // FromArgb takes alpha first, unlike the R, G, B, A order of the model.
        var color = Windows.UI.Color.FromArgb(Channel(rgba.A), Channel(rgba.R), Channel(rgba.G), Channel(rgba.B));

        _swatch.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(color);
        _picker.Color = color;

        var value = Dalrenor.Core.Session.TextClipCommands.ToHexColor(rgba);
        // While the user is typing, the box keeps their text as typed.
        if (!_liveHexTyping)
        {
            // Rewriting the text mid-typing would replace what the user is entering, so the box is
            // only rewritten outside live typing.
            _hex.Text = value;
        }

        _valueLabel.Text = value;

        // With Purpose "Fill", the button's name and tooltip read "Fill, " followed by the hex
        // value.
        var summary = $"{Purpose}, {value}";
        AutomationProperties.SetName(_button, summary);
        ToolTipService.SetToolTip(_button, summary);
        AutomationProperties.SetName(_hex, $"{Purpose} hex value");

        _syncing = false;
    }
}
