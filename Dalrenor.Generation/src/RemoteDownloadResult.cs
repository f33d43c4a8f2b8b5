using System;

namespace Dalrenor.Generation;

/// <summary>
/// Outcome of a remote download: final address, content type, size and
/// optional content digest.
/// </summary>
public sealed record RemoteDownloadResult(
    Uri FinalUri,
    string? ContentType,
    long BytesWritten,
    string? Sha256 = null);
