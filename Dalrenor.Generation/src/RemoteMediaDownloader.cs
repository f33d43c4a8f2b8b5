/*
 * Downloads remote media to a file while limiting where the connection may go and how much data is
 * written. Every URI, whether the source or a redirect target, must be absolute HTTPS with no
 * credentials and a host that resolves only to public addresses. The client's connect callback
 * resolves and checks the addresses again when each socket is opened. A download may resume a
 * partial file, using a JSON state file beside the destination that holds the source identity,
 * ETag, total length and content type. Failed attempts are retried with a growing delay when the
 * error is transient.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dalrenor.Generation;

/// <summary>Downloads generated media over a fresh connection to a publicly resolvable HTTPS endpoint.</summary>
public static class RemoteMediaDownloader
{
    /// <summary>Maximum number of public HTTPS redirect targets accepted for a download.</summary>
    public const int MaxRedirects = 5;
    private const int MaxAttempts = 4;
    /// <summary>
    /// Identity is the source hash joined with the byte limit. ETag and ContentType must both be
    /// present before a partial file is resumed, and Length is the expected total file size.
    /// </summary>
    private sealed record Checkpoint(string Identity, string? ETag, long? Length, string? ContentType);
    /// <summary>Computes a credential-free provenance identity for a source URI.</summary>
    public static string SourceIdentity(Uri uri) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            uri.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.UriEscaped)))).ToLowerInvariant();

    /// <summary>Creates a client that disables proxies, cookies, and automatic redirects and connects only to public IP addresses.</summary>
    public static HttpClient CreateHttpClient(TimeSpan timeout)
    {
        // Automatic redirects are turned off so that DownloadAsync can check each Location itself.
        // The connect callback also checks the address actually dialed, not only the one checked
        // earlier.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseProxy = false,
            UseCookies = false,
            ConnectCallback = ConnectPublicHostAsync,
        };
        return new HttpClient(handler) { Timeout = timeout };
    }

    /// <summary>Downloads an HTTPS asset after re-validating every destination address and enforcing <paramref name="maxBytes"/>.</summary>
    /// When a partially written file already exists, identity metadata and a non-overlapping byte range permit resuming it.
    public static async Task<RemoteDownloadResult> DownloadAsync(
        HttpClient httpClient,
        Uri sourceUri,
        string destinationPath,
        long maxBytes,
        CancellationToken cancellationToken = default,
        Func<string, CancellationToken, Task<IPAddress[]>>? hostResolver = null,
        bool resume = false,
        string? expectedSha256 = null)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(sourceUri);
        await ValidatePublicHttpsUriAsync(sourceUri, hostResolver, cancellationToken).ConfigureAwait(false);
        // The loop has no exit condition and ends only through a return or an exception. The catch
        // filter retries when MaxAttempts allows, waiting 100, 200 and then 400 ms after the first
        // three failures. The fourth failure, or any error that Retryable rejects, propagates to
        // the caller. Each attempt links its own token source to the caller's token.
        for (var attempt = 0; ; attempt++) try { using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The ranges flag starts equal to resume. It is turned off for the rest of the attempt
            // if a ranged request is refused.
            var ct = attemptCts.Token; var ranges = resume; var localSource = Uri.IsWellFormedUriString(sourceUri.OriginalString, UriKind.Absolute) && sourceUri.IsFile && !string.IsNullOrEmpty(sourceUri.LocalPath);
            var requestUri = sourceUri; var statePath = destinationPath + ".download-state";
            var redirects = 0;
            Checkpoint? checkpoint = null;
            // An unreadable state file is deleted and treated as absent, so the download runs as
            // if no checkpoint existed.
            if (resume && File.Exists(statePath))
            {
                try { checkpoint = JsonSerializer.Deserialize<Checkpoint>(File.ReadAllText(statePath)); }
                catch (JsonException) { TryDelete(statePath); }
            }
            while (true)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
                var fileLength = File.Exists(destinationPath) ? new FileInfo(destinationPath).Length : 0L;
                // A file that already holds at least maxBytes bytes is returned without sending
                // any request. Its content type comes from the checkpoint, if one was loaded.
                if (fileLength >= maxBytes) return new RemoteDownloadResult(sourceUri, checkpoint?.ContentType, fileLength);
                // The limit is part of the identity, so calling again with a different maxBytes
                // discards the partial file and starts over.
                var identity = SourceIdentity(sourceUri) + ":" + maxBytes;
                var match = checkpoint is null || checkpoint.Identity == identity;
                // A partial file that already reaches the recorded total cannot be resumed
                // safely, so the download restarts from zero.
                if (match && ranges && fileLength > 0 && checkpoint is not null && checkpoint.Length.HasValue && checkpoint.Length <= fileLength) match = false;
                // Resuming needs both a stored ETag and a stored content type. Without either, the
                // partial file is deleted and the download begins from byte zero.
                if (match && ranges && fileLength > 0 && (string.IsNullOrEmpty(checkpoint?.ETag) || string.IsNullOrEmpty(checkpoint.ContentType))) match = false;
                if (!match) { fileLength = 0L; try { File.Delete(destinationPath); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
                // The If-Range header carries the stored ETag. If the resource has changed, the
                // server may send the whole body instead of the range, and the ETag comparison
                // below then discards the partial file.
                if (ranges && fileLength > 0) { request.Headers.Range = new RangeHeaderValue(fileLength, null); if (!string.IsNullOrEmpty(checkpoint?.ETag)) request.Headers.TryAddWithoutValidation("If-Range", checkpoint.ETag); }
                else checkpoint = null;
                if (localSource) { File.Copy(sourceUri.LocalPath, destinationPath, true); checkpoint = null; TryDelete(statePath); return new RemoteDownloadResult(sourceUri, null, new FileInfo(destinationPath).Length); }
                var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                using var _ = response;
                if (IsRedirect(response.StatusCode))
                {
                    if (++redirects > MaxRedirects) throw new InvalidOperationException("Remote media exceeded the redirect limit.");
                    if (response.Headers.Location is not { } location) throw new InvalidOperationException("Redirect response did not include a Location header.");
                    // A relative Location is resolved against the URI the response answered. Each
                    // redirect target is validated again before it is requested, and the sixth
                    // redirect throws.
                    var redirected = response.RequestMessage?.RequestUri is { } previous ? new Uri(previous, location) : location;
                    requestUri = redirected.IsAbsoluteUri ? redirected : redirected.ParseAbsoluteRequestUri();
                    await ValidatePublicHttpsUriAsync(requestUri, hostResolver, ct).ConfigureAwait(false);
                    continue;
                }
                // A failed ranged request turns off ranges and deletes the partial and state
                // files. It then drains the body and retries from the original URI with a plain
                // GET. A failure without ranges reaches EnsureSuccessStatusCode, whose exception
                // is what the retry filter examines.
                if (!response.IsSuccessStatusCode && ranges)
                {
                    ranges = false; requestUri = sourceUri; fileLength = 0L; checkpoint = null; TryDelete(destinationPath); TryDelete(statePath);
                    if (response.Content is not null) using (await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false)) { } response.Dispose();
                    continue;
                }
                // A response whose ETag differs from the stored one means the source changed. The
                // partial file is deleted and the write starts at zero.
                if (checkpoint is not null && !string.IsNullOrEmpty(checkpoint.ETag) && response.Headers.ETag?.Tag != checkpoint.ETag)
                { fileLength = 0L; TryDelete(destinationPath); checkpoint = null; }
                response.EnsureSuccessStatusCode();
                if (ranges && response.Content.Headers.ContentRange is { From: { } from, To: { } to, Length: { } total } range)
                {
                    // Example: with 1000 bytes on disk and a 5000-byte limit, "bytes
                    // 1000-2999/3000" is accepted. The start must equal the local length, the end
                    // must be the last byte, and the total must fit the limit.
                    if (from != fileLength || to != total - 1 || total > maxBytes)
                        throw new InvalidOperationException("Remote media server returned an invalid resume range.");
                }
                else if (fileLength > 0) throw new InvalidOperationException("Remote media server did not honor resume range.");
                if (response.Content.Headers.ContentLength is { } contentLength)
                {
                    if (contentLength > maxBytes) throw new InvalidOperationException($"Remote media exceeded download limit of {maxBytes} bytes.");
                    // The stored total must equal the bytes already on disk plus this response's
                    // length. For example, a total of 3000 needs 2000 more bytes after a 1000-byte
                    // partial file.
                    if (checkpoint?.Length is { } length && length != contentLength + fileLength) throw new InvalidOperationException("Resume source changed length.");
                }
                using var content = await response.Content.ReadAsStreamAsync(
                    ct).ConfigureAwait(false);
                // The file is opened without truncation and then positioned at the resume offset,
                // so earlier bytes stay in place and new ones are appended. Other readers may open
                // the file meanwhile.
                await using var output = new FileStream(destinationPath, localSource ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write, localSource ? FileShare.None : FileShare.Read, 81_920, FileOptions.Asynchronous);
                if (!localSource) output.Seek(fileLength, SeekOrigin.Begin);
                // The checkpoint is saved before any body bytes are written, so an interrupted
                // transfer leaves state that the next call can resume from. The total length is
                // the local length plus Content-Length when that header is present; otherwise the
                // stored total is kept.
                checkpoint ??= new Checkpoint(match ? identity : checkpoint?.Identity ?? identity, response.Headers.ETag?.Tag, null, response.Content.Headers.ContentType?.ToString());
                checkpoint = checkpoint with { Length = response.Content.Headers.ContentLength is { } n ? fileLength + n : checkpoint.Length };
                await SaveCheckpoint(statePath, checkpoint, ct).ConfigureAwait(false);
                var read = 0L;
                var buffer = new byte[81_920];
                while (true)
                {
                    var count = await content.ReadAsync(buffer, ct).ConfigureAwait(false);
                    if (count == 0) break;
                    fileLength += count;
                    // fileLength already counts resumed bytes, so the limit applies to the whole
                    // file and not only to this response.
                    if (fileLength > maxBytes) throw new InvalidOperationException($"Remote media exceeded download limit of {maxBytes} bytes.");
                    read += count; await output.WriteAsync(buffer.AsMemory(0, count), ct).ConfigureAwait(false);
                }
                // If the bytes read differ from Content-Length, the call throws. The one exception
                // is a ranged download in which at least one byte was read and the bytes read plus
                // the running total equal maxBytes.
                if (response.Content.Headers.ContentLength is { } transferred && read != transferred && (!ranges || read + fileLength != maxBytes || read == 0)) throw new InvalidOperationException("Remote media response ended before its declared length was received.");
                // When ranges are in use, the final file size must match the stored total, or the
                // call throws.
                if (ranges && checkpoint.Length is { } expectedLength && fileLength != expectedLength) throw new InvalidOperationException("Remote media response did not provide the declared resume range.");
                if (!string.IsNullOrWhiteSpace(expectedSha256))
                {
                    // The write stream is closed first so the hash covers every byte on disk. The
                    // hex digest is compared without regard to case.
                    output.Dispose();
                    await using var check = File.OpenRead(destinationPath);
                    if (!string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(check, ct).ConfigureAwait(false)), expectedSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Remote media checksum mismatch.");
                }
                // Removing the state file on success means a later resume call finds no checkpoint
                // and does not treat the finished file as partial.
                if (File.Exists(statePath)) File.Delete(statePath);
                return new RemoteDownloadResult(response.RequestMessage?.RequestUri ?? sourceUri, response.Content.Headers.ContentType?.MediaType, fileLength);
            }
        }
        catch (Exception ex) when (attempt + 1 < MaxAttempts &&
            !cancellationToken.IsCancellationRequested && Retryable(ex, cancellationToken)) { await Task.Delay(TimeSpan.FromMilliseconds(100 * (1 << attempt)), cancellationToken).ConfigureAwait(false); }
    }

    /// <summary>
    /// Only I/O errors, cancellations, and HTTP errors with status 408, 429 or 5xx are retried. The
    /// validation and protocol errors thrown as InvalidOperationException are never retried, and
    /// nothing is retried once the caller's token is cancelled.
    /// </summary>
    private static bool Retryable(Exception error, CancellationToken ct) => !ct.IsCancellationRequested && (error is IOException or OperationCanceledException || error is HttpRequestException http && (http.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests || (int?)http.StatusCode >= 500));

    private static async Task SaveCheckpoint(string path, Checkpoint state, CancellationToken ct)
    {
        // The state is written to a uniquely named sibling file and then moved over the state
        // path. A failed write therefore leaves the previous state file unchanged, and the finally
        // block removes any leftover temporary file.
        var temporary = path + "." + Guid.NewGuid().ToString("N");
        try { await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(state), ct).ConfigureAwait(false); File.Move(temporary, path, true); }
        finally { TryDelete(temporary); }
    }

    private static void TryDelete(string path) { try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    /// <summary>Validates an absolute credential-free public HTTPS address string supplied by a provider.</summary>
    public static async Task ValidatePublicHttpsUriAsync(
        Uri uri,
        Func<string, CancellationToken, Task<IPAddress[]>>? hostResolver = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(uri);
        if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("Remote media URL must be absolute and use HTTPS.");
        if (!string.IsNullOrEmpty(uri.UserInfo))
            throw new InvalidOperationException("Remote media URL must not embed credentials.");
        if (string.IsNullOrWhiteSpace(uri.Host))
            throw new InvalidOperationException("Remote media URL must include a host.");

        // Without a custom resolver, the system DNS lookup is used. A host given as an IP literal
        // skips resolution and is checked directly.
        hostResolver ??= static (host, token) => Dns.GetHostAddressesAsync(host, token);
        IPAddress[] addresses;
        try
        {
            addresses = IPAddress.TryParse(uri.Host, out var literal)
                ? [literal]
                : await hostResolver(uri.IdnHost, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or SocketException)
        {
            // A lookup failure is rethrown as InvalidOperationException, which the retry filter
            // does not retry.
            throw new InvalidOperationException($"Remote media host could not be resolved: {uri.Host}", ex);
        }

        ValidateResolvedAddresses(addresses);
    }

    private static async ValueTask<Stream> ConnectPublicHostAsync(
        SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        // Names are resolved again at connect time, and every result is validated before any
        // socket is opened. A name that resolves to a private address is rejected even if it
        // resolved to a public one during earlier validation.
        var addresses = await Dns.GetHostAddressesAsync(
            context.DnsEndPoint.Host,
            cancellationToken).ConfigureAwait(false);
        ValidateResolvedAddresses(addresses);

        Exception? lastError = null;
        // Addresses are tried in the resolver's order, and the first successful connection is
        // returned. Cancellation is rethrown at once. If every address fails, an IOException wraps
        // the last socket error, which lets DownloadAsync retry the attempt.
        foreach (var address in addresses)
        {
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
            {
                NoDelay = true
            };
            try
            {
                await socket.ConnectAsync(
                    address,
                    context.DnsEndPoint.Port,
                    cancellationToken).ConfigureAwait(false);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException)
            {
                socket.Dispose();
                if (ex is OperationCanceledException) throw;
                lastError = ex;
            }
        }

        throw new IOException(
            $"Could not connect to remote media host {context.DnsEndPoint.Host}.",
            lastError);
    }

    private static void ValidateResolvedAddresses(IPAddress[] addresses)
    {
        // An empty result, or a single private or reserved address among public ones, rejects the
        // whole host.
        if (addresses.Length == 0 || addresses.Any(IsPrivateOrReserved))
            throw new InvalidOperationException(
                "Remote media URL must resolve only to public network addresses.");
    }

    /// <summary>
    /// Matches status codes 301, 302, 303, 307 and 308.
    /// </summary>
    private static bool IsRedirect(System.Net.HttpStatusCode statusCode) =>
        statusCode is HttpStatusCode.Moved or HttpStatusCode.PermanentRedirect or
            HttpStatusCode.Redirect or HttpStatusCode.RedirectMethod or
            HttpStatusCode.RedirectKeepVerb;

    private static bool IsPrivateOrReserved(IPAddress address)
    {
        if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) ||
            address.Equals(IPAddress.IPv6Any) || address.Equals(IPAddress.None) ||
            address.Equals(IPAddress.IPv6None))
            return true;

        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();

        var bytes = address.GetAddressBytes();
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var privateOrReserved =
                bytes[0] == 0 || bytes[0] == 10 || bytes[0] == 127 ||
                (bytes[0] == 169 && bytes[1] == 254) ||
                (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) ||
                (bytes[0] == 192 && bytes[1] == 0 &&
                    (bytes[2] == 0 || bytes[2] == 2)) ||
                (bytes[0] == 192 && bytes[1] == 168) ||
                (bytes[0] == 192 && bytes[1] == 88 && bytes[2] == 99) ||
                (bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127) ||
                (bytes[0] == 198 && (bytes[1] == 18 || bytes[1] == 19)) ||
                (bytes[0] == 198 && bytes[1] == 51 && bytes[2] == 100) ||
                (bytes[0] == 203 && bytes[1] == 0 && bytes[2] == 113) ||
                bytes[0] >= 224;
            return privateOrReserved;
        }

        // Every IPv6 address outside 2000::/3 is rejected, along with fc00::/7 and 2001:db8::/32.
        // For example, 2001:db8::1 fails the last clause, and fd00::1 fails the 0xfe mask test.
        return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal ||
            address.IsIPv6Multicast || (bytes[0] & 0xfe) == 0xfc ||
            (bytes[0] & 0xe0) != 0x20 || (bytes[0] == 0x20 && bytes[1] == 0x01 &&
                bytes[2] == 0x0d && bytes[3] == 0xb8);
    }
}
