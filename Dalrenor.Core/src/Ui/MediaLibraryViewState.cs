/*
 * A per-window view settings record with defaults for every field, a JSON round trip, and clamping
 * of values read back.
 */
using System.Text.Json;

namespace Dalrenor.Core.Ui;

/// <summary>Per-window media library view state.</summary>
public sealed record MediaLibraryViewState(
	MediaLibraryViewMode Mode = MediaLibraryViewMode.Folders,
	MediaThumbnailSize ThumbnailSize = MediaThumbnailSize.Medium,
	MediaLibraryLayout Layout = MediaLibraryLayout.Grid,
	MediaLibrarySortField SortField = MediaLibrarySortField.Name,
	bool SortAscending = true)
{
	public static MediaLibraryViewState Default { get; } = new();

	/// <summary>Legacy grouping axis — prefer <see cref="Mode"/> + <see cref="WithGroupBy"/>.</summary>
	public MediaLibraryGroupBy GroupBy => Mode switch
	{
		MediaLibraryViewMode.Flat => MediaLibraryGroupBy.None,
		MediaLibraryViewMode.Grouped => MediaLibraryGroupBy.Type,
		_ => MediaLibraryGroupBy.Folders
	};

	/// <summary>
	/// List mode reads as Folders through GroupBy, and WithGroupBy(Folders) sets Folders, so going
	/// through the legacy axis turns List into Folders.
	/// </summary>
	public MediaLibraryViewState WithGroupBy(MediaLibraryGroupBy groupBy)
		=> this with
		{
			Mode = groupBy switch
			{
				MediaLibraryGroupBy.Type => MediaLibraryViewMode.Grouped,
				MediaLibraryGroupBy.None => MediaLibraryViewMode.Flat,
				_ => MediaLibraryViewMode.Folders
			}
		};

	public string ToJson() => JsonSerializer.Serialize(this);

	/// <summary>
	/// Never throws: blank text, a JSON null or malformed JSON all give Default, and parsed values
	/// pass through Clamp.
	/// </summary>
	public static MediaLibraryViewState FromJson(string? json)
	{
		if (string.IsNullOrWhiteSpace(json))
			return Default;
		try
		{
			var parsed = JsonSerializer.Deserialize<MediaLibraryViewState>(json);
			return parsed is null ? Default : Clamp(parsed);
		}
		catch
		{
			return Default;
		}
	}

	/// <summary>
	/// Any enum number that is not defined, such as a stored 99, is replaced by that field's
	/// default. SortAscending is kept as read.
	/// </summary>
	public static MediaLibraryViewState Clamp(MediaLibraryViewState state) => new(
		Enum.IsDefined(state.Mode) ? state.Mode : MediaLibraryViewMode.Folders,
		Enum.IsDefined(state.ThumbnailSize) ? state.ThumbnailSize : MediaThumbnailSize.Medium,
		Enum.IsDefined(state.Layout) ? state.Layout : MediaLibraryLayout.Grid,
		Enum.IsDefined(state.SortField) ? state.SortField : MediaLibrarySortField.Name,
		state.SortAscending);
}
