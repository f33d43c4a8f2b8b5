namespace Dalrenor.Core.Models;

using System.Text.Json;
using System.Text.Json.Serialization;

[JsonConverter(typeof(TextAlignmentJsonConverter))]
public enum TextAlignment
{
	Left,
	Center,
	Right,
}

/// <summary>
/// Name-based converter keeps the persisted form (<c>"left"</c> …) independent of
/// declaration order; integer values are still accepted on read.
/// </summary>
public sealed class TextAlignmentJsonConverter
	: JsonStringEnumConverter<TextAlignment>
{
	/// <summary>
	/// Writes camel-case names ("left", "center", "right"), and still reads plain integer values on
	/// load.
	/// </summary>
	public TextAlignmentJsonConverter()
		: base(JsonNamingPolicy.CamelCase, allowIntegerValues: true)
	{
	}
}
