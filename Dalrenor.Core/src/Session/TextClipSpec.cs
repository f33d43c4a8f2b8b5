using Dalrenor.Core.Models;

namespace Dalrenor.Core.Session;

/// <summary>
/// A text clip to be added.
/// </summary>
public sealed record TextClipSpec(
    int? TrackIndex,
    int StartFrame,
    int EndFrame,
    string Content,
    TextStyle Style,
    Transform Transform,
    TextAnimation Animation);
