using Dalrenor.Core.Models;
using Dalrenor.Media.Hardware;

namespace Dalrenor.Media.Compositing;

/// <summary>
/// GPU is the default. A machine with no D3D11-capable adapter falls across
/// to the CPU reference automatically and every frame records that fact
/// through <see cref="CompositorDiagnostics"/>.
/// <c>DALRENOR_COMPOSITOR=cpu</c> can still force the reference path.
/// </summary>
public static class CompositorFactory
{
    public const string OverrideVariable = "DALRENOR_COMPOSITOR";

    /// <summary>GPU is the default unless the override variable says "cpu".</summary>
    public const bool GpuIsDefault = true;

    public static ICompositor Create()
    {
        // An explicit "cpu" skips the hardware probe entirely.
        if (!UseGpu())
        {
            return new ReportedReferenceCompositor(DescribeSelection());
        }

        // The same probe call is repeated in DescribeSelection, which is how the description and
        // the chosen renderer agree.
        var caps = HardwareCapabilities.Probe(false);
        if (!caps.D3D11Available)
        {
            // No silent single path: the frame says why it fell back.
            return new ReportedReferenceCompositor(DescribeSelection());
        }

        // The GPU compositor is handed a CPU reference to fall back to per frame instead of
        // failing that frame.
        return new GpuCompositor(new CpuCompositor(), caps);
    }

    /// <summary>
    /// "GPU (D3D11) — adapter" / "CPU reference — no D3D11 device" style line,
    /// derived from the same <see cref="HardwareCapabilities"/> probe
    /// <see cref="Create"/> itself uses so the two cannot disagree.
    /// </summary>
    public static string DescribeSelection()
    {
        // Reached only for "cpu" given UseGpu's rules, so the second message branch applies only
        // if GpuIsDefault is changed to false.
        if (!UseGpu())
        {
            var forced = Environment.GetEnvironmentVariable(OverrideVariable);
            return string.Equals(forced, "cpu", StringComparison.OrdinalIgnoreCase)
                ? "CPU reference — forced by DALRENOR_COMPOSITOR=cpu"
                : "CPU reference — GPU compositing is off in this build; set DALRENOR_COMPOSITOR=gpu to use it";
        }

        var caps = HardwareCapabilities.Probe(false);
        if (!caps.D3D11Available)
            return "CPU reference — no D3D11 device" + (string.IsNullOrEmpty(caps.D3D11Error) ? "" : $" ({caps.D3D11Error})");

        return "GPU (D3D11)" + (string.IsNullOrEmpty(caps.D3D11AdapterDescription) ? "" : $" — {caps.D3D11AdapterDescription}");
    }

    private static bool UseGpu()
    {
        // Default is GPU (see GpuIsDefault) — an explicit "gpu" or an unset
        // variable both mean "use the GPU path when one exists"; only an
        // explicit "cpu" forces the reference renderer. Anything else is
        // treated as the default too.
        var value = Environment.GetEnvironmentVariable(OverrideVariable);
        // Comparisons ignore case, so "CPU" and "Gpu" are honoured; surrounding spaces are not
        // trimmed and fall through to the default.
        if (string.Equals(value, "cpu", StringComparison.OrdinalIgnoreCase)) return false;
        if (string.Equals(value, "gpu", StringComparison.OrdinalIgnoreCase)) return true;
        return GpuIsDefault;
    }

    /// <summary>The CPU reference, reporting *why* it is being used with every frame.</summary>
    private sealed class ReportedReferenceCompositor(string reason) : ICompositor
    {
        /// <summary>
        /// Each wrapper owns its own CpuCompositor instance.
        /// </summary>
        private readonly CpuCompositor _inner = new();

        public VideoFrame Render(IReadOnlyList<CompositorLayer> layers, int outputWidth, int outputHeight)
        {
            // The frame is recorded only after rendering succeeds, so a throwing render is never
            // counted.
            var frame = _inner.Render(layers, outputWidth, outputHeight);
            CompositorDiagnostics.RecordFrame(CompositorPath.Cpu, reason);
            return frame;
        }
    }
}
