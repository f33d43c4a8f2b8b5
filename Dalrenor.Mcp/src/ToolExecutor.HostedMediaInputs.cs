/*
 * Turns a model's media tool arguments into hosted uploads. Setting overrides are checked against
 * the profile and coerced, and inputs are parsed into role/ref pairs. ValidateMediaInputs then
 * checks those pairs against the operation's input slots by role, count and clip kind, and its
 * typed result is what UploadMediaAssetsAsync consumes. Manifest lookups run inside
 * ProjectHub.RunSerialized, while hashing and uploading happen outside it. Upload results are
 * shared across calls in the _mediaUploads dictionary, guarded by _mediaQuoteLock.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Generation;
using Dalrenor.Media;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    /// <summary>Validates and normalizes the model's setting override object. Null values
    /// drop the override; unknown names and settings not offered for the operation are rejected.</summary>
    private static JsonObject ParseMediaSettings(
        JsonNode? node, HostedMediaProfile profile, string operation)
    {
        var settings = node == null ? new JsonObject() :
            node as JsonObject ?? throw new InvalidOperationException(
                "settings must be an object of Dalrenor setting names to values.");
        // The deep clone keeps removals and replacements off the caller's node. Looping over a
        // ToList snapshot lets the loop edit settings while it walks it.
        settings = (JsonObject)settings.DeepClone();
        foreach (var kv in settings.ToList())
        {
            // A setting matches when its name is ordinally equal and it either lists no operations
            // or lists this one. A name offered only for other operations finds no match and gets
            // the "not supported by profile" error.
            var setting = profile.Settings.FirstOrDefault(o =>
                string.Equals(o.Name, kv.Key, StringComparison.Ordinal)
                && (o.Operations == null || o.Operations.Count == 0 || o.Operations.Contains(
                    operation, StringComparer.Ordinal)));
            if (setting == null) throw new InvalidOperationException(
                $"Setting '{kv.Key}' is not supported by {profile.DisplayName}.");
            if (setting.Operations is { Count: > 0 } && !setting.Operations.Contains(
                operation, StringComparer.Ordinal))
                throw new InvalidOperationException(
                    $"Setting '{kv.Key}' is not supported for {operation}.");
            // An explicit JSON null, or a value whose text is "null", drops that key from the
            // returned object instead of being coerced.
            if (kv.Value == null || (kv.Value is JsonValue nullValue && nullValue.ToString() == "null"))
            {
                settings.Remove(kv.Key);
                continue;
            }
            // Arrays and objects are rejected, so only scalars reach CoerceMediaSetting.
            if (kv.Value is not JsonValue)
                throw new InvalidOperationException("Setting '" + kv.Key + "' must be a single value.");
            settings[kv.Key] = CoerceMediaSetting(setting, (JsonValue)kv.Value!);
            // The allowed-value test reads kv.Value, the entry taken from the snapshot. A string
            // scalar is compared by its raw text and any other value by its JSON text, so 5 is
            // compared as "5" and true as "true".
            if (setting.AllowedValues.Count > 0)
            {
                string? text = kv.Value is JsonValue scalar && scalar.TryGetValue(out string? s)
                    ? s : kv.Value.ToJsonString();
                if (text == null || !setting.AllowedValues.Contains(text, StringComparer.Ordinal))
                    throw new InvalidOperationException(
                        $"Setting '{kv.Key}' must be one of [{string.Join(", ", setting.AllowedValues)}]; got '{kv.Value}'.");
            }
        }
        return settings;
    }

    /// <summary>Parses the model-facing <c>inputs:[{role,mediaRef}]</c> into pairs.
    /// Throws a model-readable error on a malformed shape.</summary>
    private static List<(string Role, string MediaRef)> ParseMediaInputs(JsonNode? node)
    {
        var pairs = new List<(string Role, string MediaRef)>();
        // Absent inputs give an empty list; ValidateMediaInputs later measures that against each
        // slot's minimum.
        if (node == null) return pairs;
        if (node is not JsonArray arr) throw new InvalidOperationException(
            "inputs must be an array of {role, mediaRef} objects.");
        foreach (JsonNode? item in arr)
        {
            if (item is not JsonObject o) throw new InvalidOperationException(
                "Each input must be a {role, mediaRef} object.");
            // GetValue<string> throws when role or mediaRef is present but not a JSON string, such
            // as a number.
            string? role = o["role"]?.GetValue<string>();
            string? mediaRef = o["mediaRef"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(role) || !MediaRoles.Contains(role))
                throw new InvalidOperationException(
                    $"Unknown input role '{role}'. Roles: {string.Join(", ", MediaRoles)}.");
            if (string.IsNullOrWhiteSpace(mediaRef))
                throw new InvalidOperationException("Each input needs a mediaRef.");
            // Duplicates are kept, so one ref may appear twice or under two roles.
            pairs.Add((role!, mediaRef!));
        }
        return pairs;
    }

    /// <summary>Resolves each ref to its manifest entry, enforces the per-role candidate kind and
    /// count window, and returns one concrete (Role, ClipType) per supplied input for the planner.
    /// Throws a model-readable error when the operation cannot satisfy the inputs given.</summary>
    private static List<(string Role, string MediaRef, ClipType Type)> ValidateMediaInputs(
        ProjectSession session, List<(string Role, string MediaRef)> raw, HostedMediaOperationProfile op,
        HostedMediaProfile profile)
    {
        // A missing slot list counts as empty: any supplied role is then rejected below, and no
        // count window applies.
        var slots = op.Inputs ?? new List<HostedMediaInputSlot>();
        // Group raw inputs by role and enforce slot capacity.
        var byRole = raw.GroupBy(r => r.Role, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        // An unknown role fails here, before any manifest lookup.
        foreach (string role in byRole.Keys)
            if (slots.All(s => !string.Equals(s.Role, role, StringComparison.Ordinal)))
                throw new InvalidOperationException(
                    $"{profile.DisplayName} {op.Operation} does not accept '{role}' input.");

        var resolved = new List<(string Role, string MediaRef, ClipType Type)>();
        // Each ref must exist in the manifest and have a usable path to an existing file,
        // otherwise the error names the ref. These paths only confirm the file is there; they are
        // not returned.
        var resolvedRefs = ProjectHub.RunSerialized(() => raw.Select(input =>
        {
            var entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == input.MediaRef)
                ?? throw new InvalidOperationException("Media asset not found: " + input.MediaRef);
            string? path = UsablePath(session, entry, input.MediaRef);
            if (path == null || !File.Exists(path)) throw new InvalidOperationException(
                "Media " + input.MediaRef + " is offline; cannot upload it.");
            return (input.Role, input.MediaRef, entry.Type, Path: path);
        }).ToList());
        // Counts are checked only after every ref resolved, so an offline file is reported before
        // a count problem. Example: a slot with Min 1 and Max 2 and no inputs of its role gives
        // count 0 and fails with "takes 1..2 ... got 0".
        foreach (HostedMediaInputSlot slot in slots)
        {
            int count = byRole.TryGetValue(slot.Role, out var e) ? e.Count : 0;
            if (count < slot.Min || count > slot.Max) throw new InvalidOperationException(
                $"{profile.DisplayName} {op.Operation} takes {slot.Min}..{slot.Max} '{slot.Role}' inputs; got {count}.");
        }
        foreach (var item in resolvedRefs)
        {
            // First always finds a slot, because the role check above removed roles without one.
            HostedMediaInputSlot slot = slots.First(s => string.Equals(s.Role, item.Role, StringComparison.Ordinal));
            // Only image, video and audio clips map to a kind. Any other clip type, or a slot with
            // no Kinds, fails the check, and the message then says "no inputs".
            string? kind = item.Type switch
            {
                ClipType.image => "image",
                ClipType.video => "video",
                ClipType.audio => "audio",
                _ => null,
            };
            if (kind == null || !(slot.Kinds ?? new List<string>()).Contains(kind, StringComparer.Ordinal))
                throw new InvalidOperationException(
                    $"Media {item.MediaRef} is {item.Type}; '{item.Role}' takes {(slot.Kinds is { Count: > 0 } ? string.Join("/", slot.Kinds) : "no inputs")}.");
            resolved.Add((item.Role, item.MediaRef, item.Type));
        }
        // The result keeps the order of the raw inputs, duplicates included.
        return resolved;
    }

    /// <summary>Uploads each resolved reference to the hosted gateway (media or images) and returns the
    /// canonical asset ids. Throws a model-readable error when a reference is missing/offline,
    /// empty or too large. The idempotency key is derived from the content hash, so repeated
    /// uploads of the same reference reuse a cached asset while it has not expired.</summary>
    private static async Task<List<MediaUpload>> UploadMediaAssetsAsync(
        ProjectSession session,
        HostedGatewayClient client,
        List<(string Role, string MediaRef, ClipType Type)> inputs,
        string requestIdentity,
        CancellationToken cancellationToken)
    {
        // Entries and paths are resolved again under serialization, with the same not-found and
        // offline errors as in validation.
        var files = ProjectHub.RunSerialized(() => inputs.Select(input =>
        {
            var entry = session.Manifest.Entries.FirstOrDefault(e => e.Id == input.MediaRef)
                ?? throw new InvalidOperationException("Media asset not found: " + input.MediaRef);
            string? p = UsablePath(session, entry, input.MediaRef);
            if (p == null || !File.Exists(p)) throw new InvalidOperationException(
                "Media " + input.MediaRef + " is offline; cannot upload it.");
            return (input.Role, input.MediaRef, Path: p, Entry: entry);
        }).ToList());
        // TransferPath runs for every input, repeated refs included, before any file is opened.
        foreach (var file in files) TransferPath(session, file.Entry, file.MediaRef);
        // Appending the gateway base URL to the request identity keeps cache entries for one
        // gateway apart from another's.
        string identity = requestIdentity + "|" + client.BaseUrl;
        var hashesByRef = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var file in files)
        {
            // Each distinct ref is hashed once even when it appears under several roles.
            if (hashesByRef.ContainsKey(file.MediaRef)) continue;
            var ct = MediaContentTypeFor(file.Path);
            string kind = HostedMediaClient.KindFor(ct);
            using var source = new FileStream(file.Path, FileMode.Open, FileAccess.Read,
                FileShare.Read, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
            // The size limit depends on the kind derived from the file extension. An empty file
            // and an oversized file both raise media_too_large; an unknown extension has already
            // thrown invalid_media_type in MediaContentTypeFor.
            if (source.Length == 0 || source.Length > HostedMediaClient.MaxBytesFor(kind))
                throw new GenerationException("Reference media exceeds the upload limit.",
                    errorCode: "media_too_large");
            // The hash is a lowercase hex SHA-256 of the file contents, read as a stream.
            hashesByRef[file.MediaRef] = Convert.ToHexString(
                await SHA256.HashDataAsync(source, cancellationToken).ConfigureAwait(false))
                .ToLowerInvariant();
        }
        var uploads = new List<MediaUpload>(files.Count);
        foreach (var file in files)
        {
            var ct = MediaContentTypeFor(file.Path);
            string hash = hashesByRef[file.MediaRef];
            string salt = "dalrenor-media-upload-v1";
            // The key inputs are role, content type, hash and the UTC date. The same file under
            // two roles, or on two UTC days, therefore gets two different keys and two cache
            // slots.
            Guid idemKey = StableGuid(salt,
                file.Role + ":" + ct + ":" + hash + ":" + DateTimeOffset.UtcNow.ToString("yyyyMMdd"));
            string cacheKey = identity + "|" + idemKey;
            CachedMediaUpload? cached;
            lock (_mediaQuoteLock) _mediaUploads.TryGetValue(cacheKey, out cached);
            // A cached asset is reused only if it expires more than three minutes from now. One
            // expiring in two minutes is uploaded again.
            if (cached != null && cached.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(3))
            {
                uploads.Add(new MediaUpload(file.Role, file.MediaRef, cached.AssetId, hash));
                continue;
            }
            HostedMediaUploadResult result = await client.UploadFileAsync(
                file.Path, ct, idemKey, cancellationToken, hash).ConfigureAwait(false);
            // A result is cached only when ExpiresAt parses and the identity matches the current
            // generation config fingerprint plus base URL. Otherwise the upload is still used but
            // not stored.
            if (DateTimeOffset.TryParse(result.ExpiresAt, out var asExpires) &&
                identity == ReadGenerationConfig().fingerprint + "|" + client.BaseUrl)
                lock (_mediaQuoteLock)
                {
                    // Under the lock, expired entries are pruned first. If 256 or more still
                    // remain, the whole cache is cleared, which keeps it bounded.
                    foreach (string key in _mediaUploads.Where(kv => kv.Value.ExpiresAt <= DateTimeOffset.UtcNow)
                        .Select(kv => kv.Key).ToArray()) _mediaUploads.Remove(key);
                    if (_mediaUploads.Count >= 256) _mediaUploads.Clear();
                    _mediaUploads[cacheKey] = new CachedMediaUpload(result.Asset.Id, asExpires);
                }
            // The upload list has one entry per input, in input order, each carrying the asset id
            // and content hash.
            uploads.Add(new MediaUpload(file.Role, file.MediaRef, result.Asset.Id, hash));
        }
        return uploads;
    }

    /// <summary>
    /// The content type comes from the extension alone, matched case-insensitively. The file's
    /// bytes are never inspected, so a misnamed file gets the type its extension claims.
    /// </summary>
    private static string MediaContentTypeFor(string path)
    {
        string name = Path.GetFileName(path);
        string ext = Path.GetExtension(path).ToLowerInvariant();
        return ext switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".mp4" => "video/mp4",
            ".webm" => "video/webm",
            ".mov" => "video/quicktime",
            ".mp3" => "audio/mpeg",
            ".wav" => "audio/wav",
            ".ogg" => "audio/ogg",
            ".flac" => "audio/flac",
            ".m4a" => "audio/mp4",
            ".aac" => "audio/aac",
            _ => throw new GenerationException(
                $"Reference '{name}' has unsupported extension '{ext}'. " +
                "Images: PNG, JPEG, WebP. Video: MP4, WebM, MOV. Audio: MP3, WAV, OGG, FLAC, M4A, AAC.",
                errorCode: "invalid_media_type"),
        };
    }

    /// <summary>Routes a media submit tool to the hosted media job submission when hosted media
    /// is configured. Returns false when it is not, so the caller falls back to its own path.</summary>
    private static bool TryRouteMediaSubmit(
        JsonObject args, string expectedCategory, out object? routed)
    {
        // On the false path routed stays null, and the caller handles the tool itself.
        routed = null;
        if (!IsHostedMediaConfigured())
            return false;
        // The expected category is passed through so SubmitMediaJob can check the request against
        // it.
        routed = SubmitMediaJob(args, expectedCategory);
        return true;
    }
}
