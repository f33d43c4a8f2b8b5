/*
 * Defines the swappable detector contract. Each of the three asynchronous calls takes its own
 * request type, returns the shared MomentDetectionOutput shape and accepts an optional
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Dalrenor.Media;

namespace Dalrenor.Mcp
{
    /// <summary>Injectable detector backend.</summary>
    public interface IMomentDetectionBackend
    {
        Task<MomentDetectionOutput> DetectShotCutsAsync(ShotCutMcpRequest request, CancellationToken cancellationToken = default);
        Task<MomentDetectionOutput> DetectAudioMomentsAsync(AudioMomentMcpRequest request, CancellationToken cancellationToken = default);
        Task<MomentDetectionOutput> FindSimilarFramesAsync(VisualSimilarityMcpRequest request, CancellationToken cancellationToken = default);
    }
}
