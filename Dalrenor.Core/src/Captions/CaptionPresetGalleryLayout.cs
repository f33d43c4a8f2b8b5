using System;

namespace Dalrenor.Core.Captions;

/// <summary>
/// Column math for the Captions preset gallery. Up to four style cells go
/// side by side once the gallery is wide enough; otherwise cells keep their
/// preferred size and wrap into as many columns as fit.
/// </summary>
public readonly record struct CaptionPresetGalleryLayout(
    int Columns,
    double CellWidth,
    double CellHeight)
{
    public const double PreferredCellWidth = 84;
    public const double PreferredCellHeight = 48;

    /// <summary>
    /// The narrowest width at which up to four cells go side by side.
    /// </summary>
    public const double FourAcrossMinWidth = 320;

    /// <summary>
    /// Four cells at their preferred size.
    /// </summary>
    public static CaptionPresetGalleryLayout Preferred { get; } =
        new(4, PreferredCellWidth, PreferredCellHeight);

    /// <summary>
    /// Up to four items go side by side at or above the minimum width, shrunk
    /// to fit but never wider than the preferred cell; otherwise cells keep
    /// their preferred size and as many columns as fit are used.
    /// </summary>
    public static CaptionPresetGalleryLayout ForWidth(
        double width,
        int itemCount,
        double gap)
    {
        itemCount = Math.Max(1, itemCount);
        width = Math.Max(1, width);
        gap = Math.Max(0, gap);
        // The 1e-9 tolerance lets a width that is 320 after rounding still count as four-across.
        if (itemCount <= 4 && width + 1e-9 >= FourAcrossMinWidth)
        {
            // With four or fewer items there is one column per item, even below four.
            int columns = itemCount;
            double cellWidth = Math.Min(
                PreferredCellWidth,
                CellWidthToFit(width, columns, gap));
            // Height scales with width so the preferred 84:48 aspect is kept; a 70-wide cell is 40
            // high.
            double cellHeight = PreferredCellHeight * (cellWidth / PreferredCellWidth);
            return new CaptionPresetGalleryLayout(columns, cellWidth, cellHeight);
        }

        return new CaptionPresetGalleryLayout(
            FitColumns(width, itemCount, PreferredCellWidth, gap),
            PreferredCellWidth,
            PreferredCellHeight);
    }

    /// <summary>
    /// Extent-only fit: one column per 90 px of width (never less than one
    /// preferred cell wide), at least one column and at most one per item,
    /// without <see cref="FitColumns"/> or gap compensation.
    /// </summary>
    public static int LegacyColumns(double width, int itemCount)
    {
        itemCount = Math.Max(1, itemCount);
        // Example: width 200 gives 200/90 = 2 columns; widths under 84 count as 84, which still
        // gives 0 and is raised to 1.
        return Math.Clamp(
            Math.Max(1, (int)(Math.Max(width, PreferredCellWidth) / 90)),
            1,
            itemCount);
    }

    private static int FitColumns(
        double width,
        int itemCount,
        double cellWidth,
        double gap)
    {
        double span = cellWidth + gap;
        // Guards the division when the cell plus gap is not positive.
        if (span <= 0)
        {
            return 1;
        }
        // One extra gap is added because n cells need only n-1 gaps: width 260, cell 84, gap 4
        // gives floor(264/88) = 3.
        return Math.Clamp((int)Math.Floor((width + gap) / span), 1, itemCount);
    }

    /// <summary>Width for <paramref name="columns"/> cells in a stretched row.</summary>
    private static double CellWidthToFit(double width, int columns, double gap)
    {
        // Gaps sit only between cells, so n columns take n-1 gaps.
        double available = width - gap * Math.Max(0, columns - 1);
        // Width never drops below 1, even when the gaps use up all the space.
        return Math.Max(1, available / Math.Max(1, columns));
    }
}
