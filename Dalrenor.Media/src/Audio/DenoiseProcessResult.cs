/*
 * Carries denoised samples, whether denoising was applied, and a detail message.
 */
namespace Dalrenor.Media.Audio;

public sealed record DenoiseProcessResult(float[] Samples, bool Applied, string Detail);
