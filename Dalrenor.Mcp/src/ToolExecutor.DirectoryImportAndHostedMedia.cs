/*
 * Covers two jobs for the tool executor: importing a folder tree of media into the open project
 * package, and the hosted media path from client lookup through catalog caching to priced quotes.
 * The directory import walks the tree first, then checks the session under
 * ProjectHub.RunSerialized, prepares each file, commits them in one batch and saves, and deletes
 * any copied files if a step throws. On the hosted side, MediaClientOverride takes precedence over
 * the generation config. The catalog is cached under _mediaCatalogLock and keyed by config
 * fingerprint plus override URL. Quotes and uploads share _mediaQuoteLock, and the reset methods
 * clear each group.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrenor.Core.Account;
using Dalrenor.Core.Generation;
using Dalrenor.Core.Models;
using Dalrenor.Core.Project;
using Dalrenor.Core.Session;
using Dalrenor.Generation;
using Dalrenor.Media;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    /// <summary>
    /// Imports every supported file under a directory (and its subdirectories) into the
    /// current package, mirroring the UI's directory-import command. The walk happens once on
    /// the calling thread; only brief import commands and the final save are serialized.
    /// </summary>
    public static DirectoryImportOutcome ImportMediaDirectory(
        ProjectSession session,
        string directoryPath,
        string? parentFolderId = null,
        bool referenceInPlace = false,
        CancellationToken cancellationToken = default)
        => ImportMediaDirectoryCore(session, directoryPath, parentFolderId, referenceInPlace, cancellationToken, null);

    /// <summary>
    /// Runs in three phases: a breadth-first walk that collects files, one serialized read of
    /// session state, then per-file preparation followed by a single commit and save. When
    /// destinationFolderPath has segments, they and useDestinationPath are handed to
    /// CompletePreparedMediaImport alongside parentFolderId.
    /// </summary>
    private static DirectoryImportOutcome ImportMediaDirectoryCore(
        ProjectSession session,
        string directoryPath,
        string? parentFolderId,
        bool referenceInPlace,
        CancellationToken cancellationToken,
        string? destinationFolderPath = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Trimming the trailing separator lets Path.GetFileName return the folder's own name, e.g.
        // "C:\media\clips\" becomes "C:\media\clips" and rootName "clips"; without it GetFileName
        // would return an empty string.
        var dirPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directoryPath));
        if (!Directory.Exists(dirPath))
            throw new InvalidOperationException($"Directory not found: {directoryPath}");
        // The root is rejected outright when it is a link or junction, while nested reparse points
        // are skipped silently below; in both cases the walk never follows a link.
        if ((File.GetAttributes(dirPath) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException(
                $"Refusing to traverse reparse-point directory: {directoryPath}");

        // Example: " Shots/ Day 1 \" gives ["Shots", "Day 1"]. A null or blank path gives null,
        // and a path made only of separators gives an empty list, so useDestinationPath is false
        // in both cases.
        var destSegments = string.IsNullOrWhiteSpace(destinationFolderPath)
            ? null
            : destinationFolderPath
                .Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToList();
        var useDestinationPath = destSegments != null && destSegments.Count > 0;

        var rootName = Path.GetFileName(dirPath);
        // A drive root such as "C:\" keeps its separator after trimming and has no file name, so
        // it falls back to a fixed folder name.
        if (string.IsNullOrWhiteSpace(rootName))
            rootName = "Imported Folder";

        // Each entry pairs a file with its display folder chain from the root name down, e.g.
        // root/sub/a.png is stored with ["root", "sub"].
        var importPaths = new List<(string Path, List<string> FolderPath)>();
        var queue = new Queue<(string Path, List<string> FolderPath)>();
        // A queue makes the walk breadth-first: every file in a directory is recorded before any
        // file of its subdirectories. Sorting siblings case-insensitively makes the import order
        // deterministic.
        queue.Enqueue((dirPath, [rootName]));
        while (queue.Count > 0)
        {
            // Cancellation is checked once per directory, not per file.
            cancellationToken.ThrowIfCancellationRequested();
            var (currentDirectory, displayPath) = queue.Dequeue();

            IEnumerable<string> files;
            // If the files cannot be listed, the continue also skips that directory's
            // subdirectories, so the whole subtree is dropped.
            try { files = Directory.EnumerateFiles(currentDirectory).OrderBy(f => f, StringComparer.OrdinalIgnoreCase); }
            catch { continue; }
            foreach (var file in files)
            {
                // Dot-prefixed names are treated as hidden and skipped.
                if (Path.GetFileName(file).StartsWith('.'))
                    continue;
                // An unreadable attribute counts as a reason to skip the file, as does a reparse
                // point.
                try { if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) continue; }
                catch { continue; }
                // Only extensions that MediaLibraryCommands maps to a media type are kept; the
                // type itself is discarded here.
                if (!MediaLibraryCommands.TryGetTypeFromExtension(Path.GetExtension(file), out _))
                    continue;
                importPaths.Add((file, displayPath));
            }

            IEnumerable<string> directories;
            // If subdirectories cannot be listed, files already collected from this directory stay
            // queued for import.
            try { directories = Directory.EnumerateDirectories(currentDirectory).OrderBy(d => d, StringComparer.OrdinalIgnoreCase); }
            catch { continue; }
            foreach (var subDirectory in directories)
            {
                var name = Path.GetFileName(subDirectory);
                if (string.IsNullOrWhiteSpace(name) || name.StartsWith('.')) continue;
                try { if ((File.GetAttributes(subDirectory) & FileAttributes.ReparsePoint) != 0) continue; }
                catch { continue; }
                // Each child gets its own list copy, so siblings never share or mutate the
                // parent's chain.
                var nextPath = new List<string>(displayPath.Count + 1);
                nextPath.AddRange(displayPath);
                nextPath.Add(name);
                queue.Enqueue((subDirectory, nextPath));
            }
        }

        // Thrown before any project state is read or any file is copied.
        if (importPaths.Count == 0)
            throw new InvalidOperationException($"No supported media found in folder: {directoryPath}");

        // All three values are read in one serialized call so they reflect one consistent session
        // state. With no parentFolderId the folder check is skipped and counts as found.
        var context = ProjectHub.RunSerialized(() => (
            PackagePath: session.PackagePath,
            ManifestUnreadable: session.Manifest == null,
            ParentFolderExists: string.IsNullOrWhiteSpace(parentFolderId) || session.Manifest.Folders.Any(f => f.Id == parentFolderId)));
        // Checks run in order: manifest, then package, then parent folder, so the first problem
        // found is the one reported.
        if (context.ManifestUnreadable) throw new InvalidOperationException("media manifest is unreadable; save a compatible project before adding media");
        if (string.IsNullOrWhiteSpace(context.PackagePath)) throw new InvalidOperationException("open a project package before importing media");
        if (!context.ParentFolderExists) throw new InvalidOperationException($"destination folder not found: {parentFolderId}");

        var preparedItems = new List<(MediaLibraryCommands.PreparedMediaImport Prepared, List<string> FolderPath)>();
        var failures = new List<string>();
        try
        {
            // Preparation runs outside the serialized section. ManifestUnreadable is always false
            // by this point, and folderExists is passed as true because the parent was checked
            // above.
            foreach (var item in importPaths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var prepared = MediaLibraryCommands.PrepareImportedFile(
                    context.PackagePath!, context.ManifestUnreadable, folderExists: true, item.Path, null, null,
                    ValidateAndProbeImportedMediaMetadata, out var preparedImport, referenceInPlace, cancellationToken);
                // Both the success flag and the out value are needed. A failed file is recorded by
                // name and the loop continues, so one bad file does not stop the rest.
                if (!prepared.Ok || !preparedImport.HasValue)
                {
                    failures.Add($"{Path.GetFileName(item.Path)}: {prepared.Error ?? "import failed"}");
                    continue;
                }

                preparedItems.Add((preparedImport.Value, item.FolderPath));
            }

            // Reached only when every file failed, e.g. "No valid media could be imported from
            // folder: X (a.mov: import failed)".
            if (preparedItems.Count == 0)
            {
                var firstFailure = failures.Count > 0 ? $" ({failures[0]})" : "";
                throw new InvalidOperationException($"No valid media could be imported from folder: {directoryPath}{firstFailure}");
            }

            // All prepared items go to the commit in one call, which returns the count of folders
            // created and the new media references.
            var (foldersCreated, mediaRefs) = CompletePreparedMediaImport(
                session, preparedItems, useDestinationPath, parentFolderId, destSegments ?? []);
            // Saved only after the commit returns, and under serialization like the other session
            // access.
            ProjectHub.RunSerialized(() => session.Save());
            // Per-file failures are returned rather than thrown, so a partial import still
            // succeeds and reports what was skipped.
            return new DirectoryImportOutcome(mediaRefs.Count, foldersCreated, mediaRefs, failures);
        }
        catch
        {
            // Any exception, including cancellation or the all-failed throw above, deletes the
            // files preparation copied into the package. Reference-in-place items point at their
            // source file and are left alone. The rethrow keeps the original exception.
            foreach (var item in preparedItems)
            {
                var prepared = item.Prepared;
                if (!prepared.IsReference)
                    TryDeleteFile(prepared.DestinationPath);
            }
            throw;
        }
    }

    /// <summary>
    /// When set, this client wins over the generation config in both the configured check and
    /// client lookup, and its BaseUrl is part of the catalog cache identity.
    /// </summary>
    public static HostedMediaClient? MediaClientOverride { get; set; }
    public static bool IsHostedMediaConfigured()
    {
        if (MediaClientOverride is not null) return true;
        return ReadGenerationConfig().useHosted;
    }

    /// <summary>
    /// Returns null when hosted use is off or the gateway URL is blank. The token lambda is
    /// evaluated whenever the client invokes it, not captured once here.
    /// </summary>
    public static HostedMediaClient? TryGetMediaClient()
    {
        if (MediaClientOverride is not null) return MediaClientOverride;
        if (!ReadGenerationConfig().useHosted) return null;

        var gatewayUrl = Dalrenor.Core.Account.HostedEndpoints.ResolveGatewayUrl();
        if (string.IsNullOrWhiteSpace(gatewayUrl))
            return null;

        return new HostedMediaClient(gatewayUrl,
            () => Dalrenor.Core.Account.HostedRuntime.AccessToken);
    }

    public static HostedMediaClient GetMediaClient()
        => TryGetMediaClient() ?? throw new InvalidOperationException(
            "Hosted media generation needs a signed-in account and a gateway URL. BYOK and demo generation do not use media quotes.");

    /// <summary>
    /// The next GetMediaCatalogAsync call fetches again.
    /// </summary>
    public static void ResetMediaCatalog()
    {
        lock (_mediaCatalogLock)
        {
            _mediaCatalog = null;
            _mediaCatalogAt = default;
            _mediaCatalogIdentity = null;
        }
    }
    /// <summary>
    /// Quotes and uploads are cleared together under the same lock that QuoteAndKeep uses.
    /// </summary>
    public static void ResetMediaQuotes()
    {
        lock (_mediaQuoteLock)
        {
            _mediaQuotes.Clear();
            _mediaUploads.Clear();
        }
    }

    /// <summary>
    /// A cache hit needs the same identity and an age under five minutes. Example: fetched at
    /// 10:00, a call at 10:04 reuses it and a call at 10:06 refetches. The lock is not held across
    /// the await, so concurrent misses may each fetch, and the last write wins.
    /// </summary>
    public static async Task<HostedMediaCatalog> GetMediaCatalogAsync(CancellationToken cancellationToken = default)
    {
        var identity = ReadGenerationConfig().fingerprint + "|" + MediaClientOverride?.BaseUrl;
        lock (_mediaCatalogLock)
            if (_mediaCatalog is not null && _mediaCatalogIdentity == identity
                && DateTimeOffset.UtcNow - _mediaCatalogAt < TimeSpan.FromMinutes(5))
                return _mediaCatalog;
        var catalog = await GetMediaClient().GetCatalogAsync(cancellationToken).ConfigureAwait(false);
        // The identity is recomputed after the await. If the fingerprint or override changed, the
        // catalog is thrown away rather than cached under the old identity.
        if (identity != ReadGenerationConfig().fingerprint + "|" + MediaClientOverride?.BaseUrl)
            throw new InvalidOperationException("The account changed while loading models. Please try again.");
        lock (_mediaCatalogLock)
        {
            _mediaCatalog = catalog;
            _mediaCatalogAt = DateTimeOffset.UtcNow;
            _mediaCatalogIdentity = identity;
        }
        return catalog;
    }

    /// <summary>Whether an operation is one of the known hosted media (video, audio or upscale) operations.</summary>
    public static bool IsMediaOperation(string? operation)
        => operation is not null
           && (VideoOperations.Contains(operation) || AudioOperations.Contains(operation) || UpscaleOperations.Contains(operation));

    /// <summary>Maps an operation to its catalog category ("video" / "audio" / "upscale"), or null.</summary>
    public static string? MediaCategoryOf(string? operation)
        => operation is null ? null
            : VideoOperations.Contains(operation) ? "video"
            : AudioOperations.Contains(operation) ? "audio"
            : UpscaleOperations.Contains(operation) ? "upscale"
            : null;

    /// <summary>Whether a manifest entry was produced by a hosted media operation.</summary>
    public static bool IsMediaJob(MediaManifestEntry? entry)
        => IsMediaOperation(entry?.GenerationInput?.Operation);

    /// <summary>The stable key a media job submit carries, derived from the placeholder id.</summary>
    public static Guid SubmitMediaKeyFor(string placeholderId)
        => StableGuid("dalrenor-media-job-v1", placeholderId);
    /// <summary>
    /// Deterministic id for the i-th output of a multi-output job, hashed from job key and index.
    /// </summary>
    public static string SiblingMediaOutputId(string jobKey, int index)
        => StableGuid("dalrenor-media-output-v1", jobKey + "#" + index.ToString()).ToString().ToUpperInvariant();

    /// <summary>
    /// Turns each catalog profile into a CatalogEntry. Settings keep options with no operation
    /// scope, or those sharing at least one available operation, and their scope lists are trimmed
    /// to available ones. Inputs are keyed by available operation. An empty settings list or input
    /// map becomes null.
    /// </summary>
    private static async Task<List<CatalogEntry>> ListHostedMediaModelsAsync()
    {
        // Discovery is optional: with no account, no gateway URL, or any failure,
        // the hosted block is simply absent.
        try
        {
            if (!IsHostedMediaConfigured()) return [];
            var catalog = await GetMediaCatalogAsync().ConfigureAwait(false);
            return catalog.Models.Select(profile =>
            {
                // Only operations the catalog reports as available are listed or allowed.
                var ops = profile.Operations
                    .Where(o => catalog.IsAvailable(profile, o.Operation))
                    .Select(o => o.Operation)
                    .ToList();
                // Category is matched case-insensitively: "audio" and "upscale" map to their
                // kinds, and any other category becomes Video.
                var kind = string.Equals(profile.Category, "audio", StringComparison.OrdinalIgnoreCase)
                    ? GenerationKind.Audio
                    : string.Equals(profile.Category, "upscale", StringComparison.OrdinalIgnoreCase)
                        ? GenerationKind.Upscale
                        : GenerationKind.Video;
                // Example display name: "Clip (text-to-video, image-to-video)", or "Clip
                // (unavailable)" when no operation is available, in which case Settings is also
                // null.
                return new CatalogEntry
                {
                    Id = profile.Id,
                    Kind = kind,
                    DisplayName = ops.Count > 0
                        ? $"{profile.DisplayName} ({string.Join(", ", ops)})"
                        : $"{profile.DisplayName} (unavailable)",
                    PaidOnly = true,
                    AllowedEndpoints = ops,
                    QuoteRequired = true,
                    Settings = ops.Count == 0 ? null : profile.Settings
                        // Only settings that apply to an available operation are described.
                        .Where(option => option.Operations is not { Count: > 0 } scoped
                            || scoped.Any(ops.Contains))
                        .Select(option => new CatalogSetting
                        {
                            Name = option.Name,
                            Type = MediaSettingType(option),
                            // null for the omitted cue; a typed default keeps its JSON type.
                            Default = TypedMediaDefault(option),
                            Optional = option.DefaultValue == OmittedMediaDefault,
                            Values = option.AllowedValues.Count > 0 ? option.AllowedValues : null,
                            Description = string.IsNullOrWhiteSpace(option.Description) ? null : option.Description,
                            Operations = option.Operations is { Count: > 0 } scoped
                                ? scoped.Where(ops.Contains).ToList() : null,
                        }).ToList() is { Count: > 0 } described ? described : null,
                    Inputs = profile.Operations.Where(o => ops.Contains(o.Operation) && o.Inputs.Count > 0)
                        .ToDictionary(o => o.Operation, o => o.Inputs.Select(i => new CatalogInput
                        {
                            Role = i.Role,
                            Kinds = i.Kinds,
                            Min = i.Min,
                            Max = i.Max,
                        }).ToList()) is { Count: > 0 } inputs ? inputs : null
                };
            }).ToList();
        }
        catch
        {
            // Any failure, including a catalog fetch error, yields an empty hosted block instead
            // of an error.
            return [];
        }
    }

    /// <summary>
    /// Blocks on the async catalog, upload and quote calls. It validates in order (operation,
    /// model, availability, settings, inputs, prompt) before anything is uploaded or priced.
    /// </summary>
    private static object QuoteMedia(JsonObject args, ProjectSession? boundProject = null,
        HostedMediaClient? boundClient = null, CancellationToken cancellationToken = default)
    {
        // Explicitly bound session and client take precedence; otherwise the current ones are
        // used.
        var currentSession = boundProject ?? GetSession();
        var client = boundClient ?? GetMediaClient();
        var config = ReadGenerationConfig();
        // An absent prompt becomes empty, while model and operation have no default and are
        // required.
        var prompt = args["prompt"]?.GetValue<string>() ?? "";
        var modelId = args["model"]?.GetValue<string>()
            ?? throw new InvalidOperationException("model is required. Pick one from the hosted media catalog.");
        var operation = args["operation"]?.GetValue<string>()
            ?? throw new InvalidOperationException("operation is required. Pick one from the hosted media catalog.");
        // Checked against the known operation lists before the catalog is fetched, so an unknown
        // operation needs no network call.
        if (!IsMediaOperation(operation))
            throw new InvalidOperationException($"Unknown hosted media operation '{operation}'. Pick one from the hosted media catalog.");
        var catalog = GetMediaCatalogAsync(cancellationToken).GetAwaiter().GetResult();
        var profile = catalog.Get(modelId)
            ?? throw new InvalidOperationException($"Unknown hosted media model '{modelId}'.");
        // A non-null reason means the model cannot run this operation now, and the reason text is
        // surfaced as the error.
        var unavailable = catalog.UnavailabilityReason(profile, operation);
        if (unavailable is not null) throw new InvalidOperationException(unavailable);
        var op = profile.Operation(operation)
            ?? throw new InvalidOperationException($"This model has no {operation} operation.");
        var settings = ParseMediaSettings(args["settings"], profile, operation);
        var inputs = ParseMediaInputs(args["inputs"]);
        // Prompt rules, e.g. with min 10: "" passes unless a prompt is required, and "hi" fails. A
        // maximum of 0 rejects any non-empty prompt with the "does not accept" message.
        if (string.IsNullOrWhiteSpace(prompt) && op.PromptRequired)
            throw new InvalidOperationException("prompt is required for this operation. Input-only operations may leave it empty.");
        if (prompt.Length > op.PromptMaxLength)
            throw new InvalidOperationException(op.PromptMaxLength == 0
                ? "This operation does not accept a prompt."
                : $"This operation accepts up to {op.PromptMaxLength} prompt characters.");
        if (prompt.Length > 0 && prompt.Length < op.PromptMinLength)
            throw new InvalidOperationException($"This operation needs at least {op.PromptMinLength} prompt characters.");
        // The fingerprint read at the start is passed to both the upload and QuoteAndKeep, so a
        // change during either step is compared against the same starting value.
        var validatedInputs = ValidateMediaInputs(currentSession, inputs, op, profile);
        var uploads = UploadMediaAssetsAsync(currentSession, client, validatedInputs, config.fingerprint, cancellationToken).GetAwaiter().GetResult();
        var hostedRequest = new HostedMediaQuoteRequest
        {
            Model = profile.Id,
            Operation = operation,
            Prompt = prompt,
            Settings = settings,
        };
        // Each stored entry records model, category, prompt, fingerprint, package path and
        // acceptance time; AcceptedAt drives the 24-hour eviction.
        var quote = QuoteAndKeep(client, hostedRequest, uploads, config.fingerprint, _mediaQuoteLock, _mediaQuotes, e => e.AcceptedAt,
            (q, quotedInputs) => new MediaQuoteEntry(q, profile, profile.Category, operation, prompt,
                config.fingerprint, currentSession.PackagePath, quotedInputs, DateTimeOffset.UtcNow), cancellationToken);

        // Asset ids are formatted with "D" (hyphenated GUID), and inputs are null when the quote
        // has none.
        var response = new Dictionary<string, object?>
        {
            ["quoteId"] = quote.QuoteId,
            ["model"] = quote.Model,
            ["operation"] = quote.Operation,
            ["credits"] = quote.Credits,
            ["priceVersion"] = quote.PriceVersion,
            ["expiresAt"] = quote.ExpiresAt,
            ["fingerprint"] = quote.Fingerprint,
            ["outputCount"] = quote.OutputCount,
            ["outputNote"] = quote.OutputNote,
            ["settings"] = quote.Settings,
            ["inputs"] = quote.Inputs?.Select(i => new Dictionary<string, string> { ["role"] = i.Role, ["assetId"] = i.AssetId.ToString("D") }).ToList(),
            ["developmentPrices"] = catalog.DevelopmentPrices,
        };
        // The note is added only when the catalog reports development pricing.
        if (catalog.DevelopmentPrices)
            response["note"] = "Development pricing: the quoted credits are reserved on submission and deducted on delivery.";
        return response;
    }

    /// <summary>
    /// Asks the gateway for the price of <paramref name="request"/> with the uploaded inputs and keeps the quote under
    /// its id, with each input's hash. The quote is bound to the gateway hash seen before upload; if the account
    /// changed during upload or quoting, the quote is rejected instead of being stored for the wrong account.
    /// </summary>
    private static HostedMediaQuote QuoteAndKeep<TEntry>(HostedGatewayClient client, HostedMediaQuoteRequest request,
        List<MediaUpload> uploads, string fingerprint, object quoteLock, Dictionary<string, TEntry> quotes,
        Func<TEntry, DateTimeOffset> acceptedAt, Func<HostedMediaQuote, List<MediaQuotedInput>, TEntry> entry,
        CancellationToken cancellationToken = default)
    {
        // Inputs are always rebuilt from the uploads, replacing any inputs already on the request.
        request.Inputs = uploads.Select(u => new HostedMediaInputRef { Role = u.Role, AssetId = u.AssetId }).ToList();
        var quote = client.QuoteAsync(request, cancellationToken).GetAwaiter().GetResult();
        // Compared after the quote returns, so a change during upload or quoting stops the quote
        // from being stored.
        if (ReadGenerationConfig().fingerprint != fingerprint)
            throw new InvalidOperationException("The account or connection changed while checking the price. Please try again.");
        lock (quoteLock)
        {
            // Evict quotes older than a day so the cache doesn't grow without bound.
            foreach (var stale in quotes.Where(kv => DateTimeOffset.UtcNow - acceptedAt(kv.Value) > TimeSpan.FromHours(24)).Select(kv => kv.Key).ToList())
                quotes.Remove(stale);
            // A repeated quote id overwrites the earlier entry. Each input keeps its role, media
            // ref and SHA-256 hash.
            quotes[quote.QuoteId] = entry(quote, uploads.Select(u => new MediaQuotedInput(u.Role, u.MediaRef, u.Sha256)).ToList());
        }
        return quote;
    }

    private static string MediaSettingType(HostedMediaSettingOption option)
    {
        // Typed only when the default itself is unambiguous — THE DEFAULT WINS: a
        // boolean-looking or numeric-looking NAME over a string default stays a string, so a value
        // that passes create's validation translates instead of being rejected downstream.
        if (option.AllowedValues.Count > 0) return "choice";
        var raw = option.DefaultValue;
        // The comparison is case-sensitive, so a default of "True" stays a string.
        if (raw == "true" || raw == "false") return "boolean";
        // Invariant Float parsing accepts a sign, decimals and exponents, e.g. "-0.5" and "1e3"
        // are numbers, but "1,5" is not.
        if (decimal.TryParse(option.DefaultValue, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) return "number";
        // the platform's explicit omitted-cue (default OMITTED) reads as a nullable integer when
        // the help text names one — types only the input schema, never the effective default
        if (option.DefaultValue == OmittedMediaDefault && option.Description.StartsWith("Optional integer", StringComparison.OrdinalIgnoreCase)) return "number";
        return "string";
    }

    /// <summary>Typed JSON default; null for the omitted cue.</summary>
    private static JsonNode? TypedMediaDefault(HostedMediaSettingOption option)
    {
        // The omitted cue yields no default even when the option is typed as a number.
        if (option.DefaultValue == OmittedMediaDefault) return null;
        // Numbers prefer a whole value: "8" becomes long 8, "0.5" becomes decimal 0.5, and "1e3"
        // fails the long parse and becomes decimal 1000.
        return MediaSettingType(option) switch
        {
            "boolean" => JsonValue.Create(option.DefaultValue == "true"),
            "number" => MediaNumber(option.DefaultValue),
            _ => JsonValue.Create(option.DefaultValue),
        };
    }

    /// <summary>Numeric JSON value for a validated text form; null when unparseable.</summary>
    private static JsonValue? MediaNumber(string? text)
        => long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole) ? JsonValue.Create(whole)
            : decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? JsonValue.Create(number) : null;

    /// <summary>
    /// Exact supplied value for a declared media setting: only a typed
    /// (boolean/number) VALID text value translates to its JSON type — models match on
    /// types. Other values pass through as supplied so create's validation is the
    /// single authority.
    /// </summary>
    private static JsonNode? CoerceMediaSetting(HostedMediaSettingOption option, JsonValue value)
    {
        // isText is true only for JSON strings. Examples: choice 5 is sent as "5"; boolean "true"
        // becomes true but "yes" passes unchanged; number " 12 " becomes 12. The fallback
        // deep-clones because a JsonNode can have only one parent, and the value still belongs to
        // the argument object.
        var isText = value.TryGetValue<string>(out var text);
        return MediaSettingType(option) switch
        {
            // A non-text value for a choice is sent as its JSON text.
            "choice" when !isText => JsonValue.Create(value.ToJsonString()),
            "boolean" when isText && (text is "true" or "false") => JsonValue.Create(text == "true"),
            "number" when isText && MediaNumber(text!.Trim()) is { } number => number,
            _ => value.DeepClone(),
        };
    }
}
