/*
 * Describes the image limits a route advertises, carries tool-returned image data, and fixes the
 * limits for images a person adds in chat. Fit scales capture sizes to fit within the long-edge
 * and pixel caps. Validate checks images against those caps through HostedImages.Accepted, and
 * IsValid also requires the decoded size to match the attachment's stated width and height.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalrenor.Core.Agent;

/// <summary>Image limits advertised by one hosted route.</summary>
public sealed class HostedImagePolicy
{
    public int MaxPerResult { get; set; }
    public int MaxPerMessage { get; set; }
    public int MaxPerRequest { get; set; }
    public int MaxBytes { get; set; }
    public int MaxSide { get; set; }
    public string[] MediaTypes { get; set; } = [];
    public int MaxPixels { get; set; }
    public int BaseTokens { get; set; }
    public int PixelsPerToken { get; set; }
}

/// <summary>Pixels returned by a tool.</summary>
public sealed class HostedToolImage
{
    public string MediaType { get; set; } = "";
    public string Data { get; set; } = "";
}

/// <summary>Platform-neutral limits for pixels a person brings into
/// chat: two allowed media types and 393,216 encoded bytes
/// per image. The encoding target is applied by the UI.</summary>
public static class ChatImageLimits
{
    public const int MaxPerMessage = 4;
    public const int MaxLongEdge = 1568;
    public const int MaxPixels = 1200000;
    /// <summary>Maximum encoded bytes per image (384 KiB).</summary>
    public const int MaxEncodedBytes = 384 * 1024;
    public static readonly string[] MediaTypes = ["image/png", "image/jpeg"];

    /// <summary>
    /// The per-result, per-request and token fields are left at zero.
    /// </summary>
    private static readonly HostedImagePolicy Rules = new()
    {
        MediaTypes = MediaTypes,
        MaxPerMessage = MaxPerMessage,
        MaxBytes = MaxEncodedBytes,
        MaxSide = MaxLongEdge,
        MaxPixels = MaxPixels,
    };

    /// <summary>Integer capture dimensions scaled down to fit the long-edge and
    /// pixel limits.</summary>
    public static (int W, int H) Fit(int width, int height)
    {
        // Non-positive sizes are clamped to 1 and not scaled.
        if (width < 1 || height < 1) return (Math.Max(1, width), Math.Max(1, height));
        // Scale is the smaller of the long-edge ratio and the square root of the pixel ratio,
        // capped at 1 so images are never enlarged. Example: 4000×3000 gives min(0.392, 0.316),
        // which yields 1264×948 = 1,198,272 pixels.
        var scale = Math.Min(1d, Math.Min(
            MaxLongEdge / (double)Math.Max(width, height),
            Math.Sqrt((double)MaxPixels / ((long)width * height))));
        var w = Math.Max(1, (int)Math.Floor(width * scale));
        var h = Math.Max(1, (int)Math.Floor(height * scale));
        // Floating-point rounding can leave the product just over the cap, so the width is shrunk
        // one pixel at a time and the height is recomputed from the aspect ratio.
        while ((long)w * h > MaxPixels)
        {
            w = Math.Max(1, w - 1);
            h = Math.Max(1, (int)Math.Floor(height * (double)w / width));
        }
        return (w, h);
    }

    public static (int Width, int Height)? Validate(string? mediaType, string? base64)
        => HostedImages.Accepted(Rules, mediaType, base64);

    /// <summary>
    /// A null result never equals the tuple, so an image that fails validation is never valid.
    /// </summary>
    public static bool IsValid(AgentImageAttachment image) =>
        Validate(image.MediaType, image.Base64) is var bounds
        && bounds.Equals((image.Width, image.Height));
}
