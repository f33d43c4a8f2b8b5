/*
 * Carries animation JSON bytes, a dotLottie flag, and string-keyed embedded assets.
 */
using System.Text.Json;

namespace Dalrenor.Core.Lottie;

public sealed record LottieLoadedSource(
    byte[] AnimationJsonBytes,
    bool IsDotLottie,
    IReadOnlyDictionary<string, byte[]> EmbeddedAssets);
