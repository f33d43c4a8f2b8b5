/*
 * Immutable value record of five counts from a folder delete operation.
 */
namespace Dalrenor.Core.Session;

public readonly record struct DeleteFoldersOutcome(
    int FoldersRemoved,
    int AssetsDeleted,
    int AssetsMoved,
    int ClipsRemoved,
    int TimelinesReparented);
