namespace Dalrenor.Core.Ui;

/// <summary>Pixel sizes per <see cref="MediaThumbnailSize"/> (Phases 3b–3c).</summary>
public static class MediaThumbnailSizes
{
	/// <summary>
	/// List thumbnail edge in pixels. Unknown values fall back to the Medium size.
	/// </summary>
	public static int ToPixels(this MediaThumbnailSize size) => size switch
	{
		MediaThumbnailSize.Small => 36,
		MediaThumbnailSize.Medium => 54,
		MediaThumbnailSize.Large => 84,
		MediaThumbnailSize.ExtraLarge => 128,
		_ => 54
	};

	/// <summary>Portrait tile edge for <see cref="MediaLibraryLayout.Grid"/> cards.</summary>
	public static int ToGridPixels(this MediaThumbnailSize size) => size switch
	{
		MediaThumbnailSize.Small => 64,
		MediaThumbnailSize.Medium => 96,
		MediaThumbnailSize.Large => 128,
		MediaThumbnailSize.ExtraLarge => 180,
		_ => 96
	};

	/// <summary>List row height in device-independent pixels.</summary>
	public static double ToRowHeight(this MediaThumbnailSize size) => size switch
	{
		MediaThumbnailSize.Small => 36,
		MediaThumbnailSize.Medium => 54,
		MediaThumbnailSize.Large => 84,
		MediaThumbnailSize.ExtraLarge => 128,
		_ => 54
	};

	/// <summary>Outer card width for grid tiles.</summary>
	public static double ToGridCardWidth(this MediaThumbnailSize size) => size switch
	{
		MediaThumbnailSize.Small => 98,
		MediaThumbnailSize.Medium => 148,
		MediaThumbnailSize.Large => 204,
		MediaThumbnailSize.ExtraLarge => 308,
		_ => 148
	};
}
