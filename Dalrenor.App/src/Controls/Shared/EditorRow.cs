/*
 * Lays out one labelled editor row as a three-column grid: a fixed 90-unit label, a stretching
 * value presenter, and a trailing strip holding a reset button and an optional accessory. Each
 * dependency property's change callback pushes its value straight into the child element it feeds.
 * Label and LabelHelp both go through ApplyLabel, which refreshes the label text, its tooltip, the
 * reset button's tooltip and the automation name and help text together. CanReset shows or hides
 * the reset button, whose click raises ResetRequested. ShowLabel collapses the label column and
 * lets the value span the first two columns.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.App.Theme;
using Microsoft.UI.Xaml.Automation;

namespace Dalrenor.App.Controls.Shared;

public sealed class EditorRow : UserControl
{
	public event EventHandler? ResetRequested;

	private readonly Button _reset;

	/// <summary>
	/// A null accessory collapses its presenter, and any non-null value shows it.
	/// </summary>
	public static readonly DependencyProperty RowAccessoryProperty =
		DependencyProperty.Register(nameof(RowAccessory), typeof(object), typeof(EditorRow),
			new PropertyMetadata(null, (d, e) =>
			{
				var c = (EditorRow)d;
				c._accessory.Content = e.NewValue;
				c._accessory.Visibility = e.NewValue is null ? Visibility.Collapsed : Visibility.Visible;
			}));

	public object? RowAccessory
	{
		get => GetValue(RowAccessoryProperty);
		set => SetValue(RowAccessoryProperty, value);
	}

	private readonly TextBlock _label = new()
	{
		FontSize = 12,
		Foreground = AppTheme.Text.SecondaryBrush,
		VerticalAlignment = VerticalAlignment.Center,
		TextWrapping = TextWrapping.NoWrap,
		TextTrimming = TextTrimming.CharacterEllipsis,
	};

	private readonly ContentPresenter _value = new()
	{
		HorizontalAlignment = HorizontalAlignment.Stretch,
		VerticalAlignment = VerticalAlignment.Center,
	};

	private readonly Grid _grid;

	/// <summary>
	/// Used both for the initial column width and by ShowLabel to restore that width when the label
	/// is shown again.
	/// </summary>
	public const double LabelColumnWidth = 90;

	private readonly ContentPresenter _accessory = new() { Visibility = Visibility.Collapsed };

	/// <summary>
	/// The getter reads the label's visibility rather than a stored flag. Setting false gives
	/// column 0 a width of 0 and moves the value to column 0 with a span of 2, so it covers columns
	/// 0 and 1.
	/// </summary>
	public bool ShowLabel
	{
		get => _label.Visibility == Visibility.Visible;
		set
		{
			_label.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
			_grid.ColumnDefinitions[0].Width = new GridLength(value ? LabelColumnWidth : 0);
			Grid.SetColumn(_value, value ? 1 : 0);
			Grid.SetColumnSpan(_value, value ? 1 : 2);
		}
	}

	public string Label
	{
		get => (string)GetValue(LabelProperty);
		set => SetValue(LabelProperty, value);
	}

	public string? LabelHelp
	{
		get => (string?)GetValue(LabelHelpProperty);
		set => SetValue(LabelHelpProperty, value);
	}

	public object? RowContent
	{
		get => GetValue(RowContentProperty);
		set => SetValue(RowContentProperty, value);
	}

	public bool CanReset
	{
		get => (bool)GetValue(CanResetProperty);
		set => SetValue(CanResetProperty, value);
	}

	public static readonly DependencyProperty LabelProperty =
		DependencyProperty.Register(nameof(Label), typeof(string), typeof(EditorRow),
			new PropertyMetadata("", (d, _) => ((EditorRow)d).ApplyLabel()));

	public static readonly DependencyProperty LabelHelpProperty =
		DependencyProperty.Register(nameof(LabelHelp), typeof(string), typeof(EditorRow),
			new PropertyMetadata(null, (d, _) => ((EditorRow)d).ApplyLabel()));

	public static readonly DependencyProperty RowContentProperty =
		DependencyProperty.Register(nameof(RowContent), typeof(object), typeof(EditorRow),
			new PropertyMetadata(null, (d, e) => ((EditorRow)d)._value.Content = e.NewValue));

	/// <summary>
	/// Its default of false matches the reset button's starting state, which the constructor sets
	/// directly because change callbacks do not run for default values.
	/// </summary>
	public static readonly DependencyProperty CanResetProperty =
		DependencyProperty.Register(nameof(CanReset), typeof(bool), typeof(EditorRow),
			new PropertyMetadata(false, (d, e) => ((EditorRow)d).ApplyResetVisibility((bool)e.NewValue)));

	public EditorRow()
	{
		// The button starts collapsed and not hit-testable so that it matches CanReset's default
		// of false.
		_reset = new Button
		{
			Content = FluentPath.At(Icons.ArrowClockwise, 14, AppTheme.Text.TertiaryBrush),
			Padding = new Thickness(2),
			MinWidth = 0,
			MinHeight = 0,
			Background = null,
			BorderThickness = new Thickness(0),
			Foreground = AppTheme.Text.TertiaryBrush,
			VerticalAlignment = VerticalAlignment.Center,
			IsTabStop = false,
			Visibility = Visibility.Collapsed,
			IsHitTestVisible = false,
		};
		_reset.Click += (_, _) => ResetRequested?.Invoke(this, EventArgs.Empty);
		// These generic texts stay in place until Label or LabelHelp is first set, because
		// ApplyLabel only runs from their change callbacks.
		ToolTipService.SetToolTip(_reset, "Reset to default");
		AutomationProperties.SetName(_reset, "Reset to default");
		Motion.AttachHoverFill(_reset);
		_grid = new Grid
		{
			ColumnSpacing = 8,
			Padding = new Thickness(0, 2, 0, 2),
			ColumnDefinitions =
			{
				new ColumnDefinition { Width = new GridLength(LabelColumnWidth) },
				new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
				new ColumnDefinition { Width = GridLength.Auto },
			},
		};
		Grid.SetColumn(_label, 0);
		Grid.SetColumn(_value, 1);
		// The fixed 18-unit Border keeps its width even while the reset button is collapsed, so
		// value columns line up across rows whether or not they can reset.
		var trailing = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 4,
			VerticalAlignment = VerticalAlignment.Center,
			Children =
			{
				new Border { Width = 18, Child = _reset },
				_accessory,
			},
		};
		Grid.SetColumn(trailing, 2);
		_grid.Children.Add(_label);
		_grid.Children.Add(_value);
		_grid.Children.Add(trailing);
		Content = _grid;
		// The row itself takes no focus, so Tab moves straight to the content it hosts.
		IsTabStop = false;
		Motion.AttachSelectionLabel(_label, this);
	}

	private void ApplyLabel()
	{
		// Guards against Label being set to null, since the cast in the getter does not prevent
		// it.
		_label.Text = Label ?? "";
		ToolTipService.SetToolTip(_reset, $"Reset {Label} to default");
		AutomationProperties.SetName(_reset, $"Reset {Label} to default");
		var help = LabelHelp;
		// A help text that is only whitespace counts as none, which clears both the label tooltip
		// and the automation help text.
		if (string.IsNullOrWhiteSpace(help))
		{
			ToolTipService.SetToolTip(_label, null);
			AutomationProperties.SetHelpText(this, "");
		}
		else
		{
			ToolTipService.SetToolTip(_label, help);
			AutomationProperties.SetHelpText(this, help);
		}
		AutomationProperties.SetName(this, Label ?? "");
	}

	/// <summary>
	/// Visibility, enabled state, hit testing and tab stop are switched together, so a hidden
	/// button can be neither clicked nor reached with the keyboard.
	/// </summary>
	private void ApplyResetVisibility(bool canReset)
	{
		_reset.Visibility = canReset ? Visibility.Visible : Visibility.Collapsed;
		_reset.IsEnabled = canReset;
		_reset.IsHitTestVisible = canReset;
		_reset.IsTabStop = canReset;
	}
}
