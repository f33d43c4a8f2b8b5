/*
 * Holds the three 64-bit hashes of one frame. SimilarityTo delegates to
 * PerceptualHash.CombinedSimilarity, so a pair scores from 0 to 1, taking the better of a
 * whole-frame blend and a centre-weighted blend.
 */
namespace Dalrenor.Media.Search;

/// <summary>
/// Layer-1 continuity signal: a 64-bit dHash (visual edge structure), pHash
/// (DCT low-frequency structure), and a centre-region dHash. The dHash captures
/// where hard edges live, the pHash captures being the same shot at a different
/// size or aspect, and the centre dHash captures the center-weighted subject
/// rather than letterbox/background noise.
/// </summary>
public readonly record struct PerceptualFrameHash(
    ulong DHash,
    ulong PHash,
    ulong CenterDHash)
{
    public double SimilarityTo(PerceptualFrameHash other)
    {
        return PerceptualHash.CombinedSimilarity(this, other);
    }
}
