/*
 * Immutable record holding one integer count for each of eight media filter facets.
 */
namespace Dalrenor.Core.Ui;

public sealed record MediaFilterCounts(
    int Video,
    int Audio,
    int Image,
    int Subtitle,
    int AiGenerated,
    int InTimeline,
    int Unused,
    int Offline);
