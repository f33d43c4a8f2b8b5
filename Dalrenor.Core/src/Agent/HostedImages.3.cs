using System.Text.Json.Nodes;

namespace Dalrenor.Core.Agent;

// The catalog's image input policy: bounds what image content may cross in a quote request.
public sealed class HostedImagePolicy
{
    /// <summary>
    /// Caps per tool result and per request; the rest bound each image's size and the token
    /// estimate of its pixels.
    /// </summary>
    public int MaxPerResult { get; set; }
    public int MaxPerRequest { get; set; }
    public int MaxBytes { get; set; }
    public int MaxSide { get; set; }
    public int MaxPixels { get; set; }
    public int BaseTokens { get; set; }
    public int PixelsPerToken { get; set; }

    public string[] MediaTypes { get; set; } = [];
}

/// <summary>
/// One image as a media type and its data string.
/// </summary>
public sealed class HostedToolImage
{
    public string MediaType { get; set; } = "";
    public string Data { get; set; } = "";
}
