using Dalrenor.Media.Hardware;

namespace Dalrenor.Media.Effects;

/// <summary>Picks the GPU color renderer when hardware acceleration is allowed; CPU otherwise.</summary>
public static class EffectsRendererFactory
{
    /// <summary>
    /// Builds the effects renderer for a playback/export mode.
    /// </summary>
    public static IFrameEffectsRenderer Create(HardwareAccelerationMode mode = HardwareAccelerationMode.PreferHardware)
    {
        if (mode == HardwareAccelerationMode.Software)
        {
            return new CpuEffectsRenderer();
        }

        // Probing runs only when software is not forced. Without GPU colour support, the CPU
        // renderer is returned.
        var caps = HardwareCapabilities.Probe(false);
        if (!caps.CanGpuColorEffects)
        {
            return new CpuEffectsRenderer();
        }

        // The GPU renderer wraps a CPU renderer, which it can use alongside the GPU path.
        return new GpuEffectsRenderer(new CpuEffectsRenderer(), caps);
    }
}
