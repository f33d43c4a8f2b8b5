namespace Dalrenor.Core.Models;

public enum AudioMode
{
    PassThrough,
}

public enum AudioCodecType
{
    Aac,
}

/// <summary>Per-clip color correction; no parameters are read yet.</summary>
public sealed record ColorParams;
