/*
 * Detects what the machine offers for acceleration: whether a Direct3D 11 hardware device can be
 * created, and which FFmpeg video encoders FfmpegEncoderCapabilities reports. Probe builds one
 * immutable snapshot through ProbeCore and keeps it in a static field guarded by Gate. Later calls
 * return that same object until forceRefresh or ResetCache. Callers then read flags such as
 * CanHardwareEncode and CanGpuColorEffects, or Summary for a one-line status text.
 */
using System.Runtime.InteropServices;
using System.Text;
using SharpGen.Runtime;
using Dalrenor.Core.Models;
using Dalrenor.Media.Export;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Dalrenor.Media.Hardware;

/// <summary>
/// What the desktop can do right now for acceleration (snapshotted once per process except
/// <see cref="ResetCache"/> for tests). This is the <b>detection and capability</b> layer.
/// </summary>
public sealed class HardwareCapabilities
{
    /// <summary>
    /// Guards _cached, so concurrent first calls run ProbeCore once and all of them receive the
    /// same instance.
    /// </summary>
    private static readonly object Gate = new();
    private static HardwareCapabilities? _cached;

    public bool IsWindows { get; init; }

    /// <summary>True when <c>D3D11CreateDevice</c> hardware path succeeded (GPU color effects).</summary>
    public bool D3D11Available { get; init; }

    /// <summary>DXGI adapter description when available.</summary>
    public string? D3D11AdapterDescription { get; init; }

    public string? D3D11Error { get; init; }

    public bool NvencH264 { get; init; }

    public bool NvencHevc { get; init; }

    public bool LibX264 { get; init; }

    public bool LibX265 { get; init; }

    /// <summary>Filled by <see cref="Probe"/> for the status line (known encoders FFmpeg offers).</summary>
    public IReadOnlyList<string> AvailableEncoders { get; init; } = Array.Empty<string>();

    public bool ProRes { get; init; }

    /// <summary>
    /// Hardware encode here means NVENC. H.264 and H.265 map to their NVENC flags, and every other
    /// codec reports false even when a software encoder for it exists.
    /// </summary>
    public bool CanHardwareEncode(VideoCodec codec) =>
        codec switch
        {
            VideoCodec.H264 => NvencH264,
            VideoCodec.H265 => NvencHevc,
            _ => false,
        };

    public bool CanGpuColorEffects => D3D11Available;

    /// <summary>
    /// Builds text such as "os=windows; d3d11=yes (adapter); nvenc_h264=no; ...". The adapter name
    /// goes in parentheses and any D3D11 error in brackets, each added only when non-empty.
    /// </summary>
    public string Summary
    {
        get
        {
            StringBuilder sb = new();
            sb.Append("os=").Append(IsWindows ? "windows" : "other");
            sb.Append("; d3d11=").Append(D3D11Available ? "yes" : "no");
            if (!string.IsNullOrEmpty(D3D11AdapterDescription))
            {
                sb.Append(" (").Append(D3D11AdapterDescription).Append(')');
            }
            if (!string.IsNullOrEmpty(D3D11Error))
            {
                sb.Append(" [").Append(D3D11Error).Append(']');
            }
            sb.Append("; nvenc_h264=").Append(NvencH264 ? "yes" : "no");
            sb.Append("; nvenc_hevc=").Append(NvencHevc ? "yes" : "no");
            sb.Append("; libx264=").Append(LibX264 ? "yes" : "no");
            sb.Append("; libx265=").Append(LibX265 ? "yes" : "no");
            return sb.ToString();
        }
    }

    /// <summary>Probe once per process unless <paramref name="forceRefresh"/>.</summary>
    public static HardwareCapabilities Probe(bool forceRefresh = false)
    {
        lock (Gate)
        {
            // forceRefresh skips the cached value and replaces it with a new probe.
            if (!forceRefresh && _cached is not null)
            {
                return _cached;
            }

            _cached = ProbeCore();
            return _cached;
        }
    }

    public static void ResetCache()
    {
        lock (Gate)
        {
            _cached = null;
        }

        // Also clears the encoder cache, so the next Probe asks FFmpeg again instead of reusing
        // earlier encoder answers.
        FfmpegEncoderCapabilities.ResetCache();
    }

    private static HardwareCapabilities ProbeCore()
    {
        bool isWin = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        bool d3d11 = false;
        string? adapter = null;
        string? err = null;

        if (isWin)
        {
            try
            {
                // A null adapter selects the default one. Feature level 11_0 is tried first with
                // 10_0 as the fallback, and BGRA support is requested at creation.
                Result result = D3D11.D3D11CreateDevice(
                    null,
                    DriverType.Hardware,
                    DeviceCreationFlags.BgraSupport,
                    new[] { global::Vortice.Direct3D.FeatureLevel.Level_11_0, global::Vortice.Direct3D.FeatureLevel.Level_10_0 },
                    out ID3D11Device device,
                    out ID3D11DeviceContext? context);

                // The device exists only for this test and the adapter lookup. It is disposed
                // below, so the snapshot holds only strings and flags.
                if (result.Success && device is not null)
                {
                    d3d11 = true;
                    try
                    {
                        using (IDXGIDevice dxgiDevice = device.QueryInterface<IDXGIDevice>())
                        {
                            using (IDXGIAdapter adapterObj = dxgiDevice.GetAdapter())
                            {
                                adapter = adapterObj.Description.Description?.Trim();
                            }
                        }
                    }
                    catch
                    {
                        // The device was created, so D3D11 stays available and only the
                        // description falls back to a generic label.
                        adapter = "D3D11 device";
                    }

                    context?.Dispose();
                    device.Dispose();
                }
                else
                {
                    // A failed result and a thrown exception both leave d3d11 false. Each records
                    // its reason in D3D11Error, which Summary shows in brackets.
                    err = result.ToString();
                }
            }
            catch (Exception ex)
            {
                err = ex.GetType().Name + ": " + ex.Message;
            }
        }
        else
        {
            err = "non-windows";
        }

        _ = FfmpegEncoderCapabilities.IsEncoderAvailable("libx264");

        // ProRes is true when either prores_ks or prores is available.
        return new HardwareCapabilities
        {
            IsWindows = isWin,
            D3D11Available = d3d11,
            D3D11AdapterDescription = adapter,
            D3D11Error = err,
            NvencH264 = FfmpegEncoderCapabilities.IsEncoderAvailable("h264_nvenc"),
            NvencHevc = FfmpegEncoderCapabilities.IsEncoderAvailable("hevc_nvenc"),
            LibX264 = FfmpegEncoderCapabilities.IsEncoderAvailable("libx264"),
            LibX265 = FfmpegEncoderCapabilities.IsEncoderAvailable("libx265"),
            ProRes =
                FfmpegEncoderCapabilities.IsEncoderAvailable("prores_ks")
                || FfmpegEncoderCapabilities.IsEncoderAvailable("prores"),
            AvailableEncoders = CollectEncoders(),
        };
    }

    /// <summary>
    /// Filters a fixed list of 11 H.264, HEVC and ProRes encoder names and keeps their list order.
    /// The status line then shows only those that FFmpeg reports as available.
    /// </summary>
    private static List<string> CollectEncoders()
    {
        string[] names =
        {
            "libx264", "libopenh264", "h264_nvenc", "h264_qsv", "h264_amf",
            "libx265", "hevc_nvenc", "hevc_qsv", "hevc_amf",
            "prores_ks", "prores",
        };

        return names
            .Where(FfmpegEncoderCapabilities.IsEncoderAvailable)
            .ToList();
    }
}
