/*
 * Helpers that turn path markup into a Geometry through the XAML converter and build square
 * FluentIcon instances.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace Dalrenor.App.Controls.Shared;

internal static class FluentPath
{
	public static Geometry Parse(string data)
	{
		return (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), data)!;
	}

	/// <summary>
	/// Width and Height are set before Icon, so the geometry is built at the display size as soon
	/// as the icon is assigned.
	/// </summary>
	public static FluentIcon At(IconDefinition icon, double display, Brush? fill)
	{
		return new FluentIcon
		{
			Width = display,
			Height = display,
			Fill = fill,
			Icon = icon,
		};
	}
}
