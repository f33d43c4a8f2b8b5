namespace Dalrenor.Media.Search;

/// <summary>
/// Frame-level SigLIP 2 visual layers: a global semantic embedding for broad
/// frame-to-frame similarity, plus a compact 6x6 center-crop grid for coarser
/// organizational comparison (not individual photo-level grain).
/// </summary>
internal sealed record SiglipDenseFrameEmbedding(
    float[] GlobalEmbedding,
    QuantizedSpatialGrid? Center6x6 = null);
