using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Dalrenor.Core.Generation;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Generation;

namespace Dalrenor.Mcp;

// Hosted image jobs (quote_image, edit_image, generate_image's quoted form), the settle step the hosted
// watcher hands finished jobs to, and the stable ids hosted jobs and their extra outputs carry.
public static partial class ToolExecutor
{
    /// <summary>An accepted image quote and what it was accepted against: the settings sent, and each source's hash.</summary>
    private sealed record ImageQuoteEntry(
        HostedMediaQuote Quote, string Operation, string Prompt, JsonObject Settings, string Fingerprint, string ProjectPath,
        List<MediaQuotedInput> Inputs, DateTimeOffset AcceptedAt);

    /// <summary>The role a mask image is uploaded under, beside the source and reference images.</summary>
    private const string MaskRole = "mask";

    public static bool IsImagesOperation(string? operation) =>
        operation is HostedImageOperations.Generate or HostedImageOperations.Edit;

    /// <summary>Whether a manifest entry was produced by a hosted image operation.</summary>
    public static bool IsImagesJob(MediaManifestEntry? entry) => IsImagesOperation(entry?.GenerationInput?.Operation);

    /// <summary>A generate_image call in the hosted, quoted shape rather than BYOK's flat keys.</summary>
    private static bool IsImagesSubmit(JsonObject args) => args["quoteId"] is not null;

    /// <summary>Deterministic id hashed from a salt and a key, so a resubmit or a re-landing finds the same id.</summary>
    private static Guid StableGuid(string salt, string key)
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(salt + "\n" + key));
        return new Guid(hash.AsSpan(0, 16));
    }

    /// <summary>The id of the n-th extra output of an image job.</summary>
    private static string SiblingOutputId(string siblingGroupId, int index) =>
        StableGuid("dalrenor-image-output-v1", siblingGroupId + "#" + index).ToString().ToUpperInvariant();

    private static string QuoteRequired(string quoteTool, string submitTool) =>
        $"Hosted generation is quote-only: call {quoteTool} first, show its credits in your proposal, " +
        $"and pass its quoteId to {submitTool} once the user agrees.";

    /// <summary>The hosted image models as list_models rows; empty when hosted images aren't configured or fail.</summary>
    private static List<CatalogEntry> ListHostedImageModels()
    {
        try
        {
            if (!IsHostedImagesConfigured()) return [];
            var catalog = GetImageCatalogAsync().GetAwaiter().GetResult();
            return catalog.Models.Select(profile =>
            {
                var ops = profile.Operations.Where(o => catalog.IsAvailable(profile, o.Operation)).Select(o => o.Operation).ToList();
                return new CatalogEntry
                {
                    Id = profile.Id,
                    Kind = GenerationKind.Image,
                    DisplayName = ops.Count > 0 ? $"{profile.DisplayName} ({string.Join(", ", ops)})" : $"{profile.DisplayName} (unavailable)",
                    PaidOnly = true,
                    AllowedEndpoints = ops,
                    QuoteRequired = true,
                };
            }).ToList();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// quote_image: checks the model and operation against the hosted image catalog, uploads the source, reference
    /// and mask images, and asks the gateway for a price. The quote is kept for generate_image or edit_image.
    /// </summary>
    private static object QuoteImage(JsonObject args)
    {
        var session = GetSession();
        var client = GetImageClient();
        var config = ReadGenerationConfig();
        string model = args["model"]?.GetValue<string>() ?? throw new InvalidOperationException("model is required. Pick one from list_models.");
        string operation = args["operation"]?.GetValue<string>() ?? HostedImageOperations.Generate;
        string prompt = args["prompt"]?.GetValue<string>() ?? "";
        if (!IsImagesOperation(operation))
            throw new InvalidOperationException($"Unknown image operation '{operation}'. Use generate_image or edit_image.");
        var catalog = GetImageCatalogAsync().GetAwaiter().GetResult();
        var profile = catalog.Get(model) ?? throw new InvalidOperationException($"Unknown hosted image model '{model}'.");
        if (!catalog.IsAvailable(profile, operation))
            throw new InvalidOperationException(profile.Operation(operation)?.UnavailableReason ?? profile.UnavailableReason
                ?? $"{profile.DisplayName} can't take {operation} for this account now.");
        var settings = (args["settings"] as JsonObject)?.DeepClone().AsObject() ?? new JsonObject();
        // The legacy names stand for their settings when the settings don't name them.
        foreach (var (legacy, setting) in new[] { ("aspectRatio", "aspect_ratio"), ("resolution", "resolution"), ("quality", "quality") })
            if (args[legacy] is { } value) settings.TryAdd(setting, value.DeepClone());
        var inputs = ParseStringArray(args["referenceMediaRefs"]).Select(r => (HostedMediaRoles.ReferenceImage, r, ClipType.image)).ToList();
        if (args["maskMediaRef"]?.GetValue<string>() is { Length: > 0 } mask) inputs.Add((MaskRole, mask, ClipType.image));
        var uploads = UploadMediaAssetsAsync(session, client, inputs, config.fingerprint, default).GetAwaiter().GetResult();
        var request = new HostedMediaQuoteRequest
        {
            Model = profile.Id,
            Operation = operation,
            Prompt = prompt,
            Settings = settings,
        };
        var quote = QuoteAndKeep(client, request, uploads, config.fingerprint, _imageQuoteLock, _imageQuotes, e => e.AcceptedAt,
            (q, quotedInputs) => new ImageQuoteEntry(q, operation, prompt, settings, config.fingerprint, session.PackagePath,
                quotedInputs, DateTimeOffset.UtcNow));
        return new Dictionary<string, object?> { ["quoteId"] = quote.QuoteId, ["credits"] = quote.Credits, ["expiresAt"] = quote.ExpiresAt };
    }

    /// <summary>
    /// generate_image (quoted) and edit_image: spends an accepted quote_image quote. Its placeholder lands the
    /// job's images when the hosted watcher sees it finish.
    /// </summary>
    private static object SubmitImageJob(JsonObject args, string toolName)
    {
        var session = GetSession();
        GetImageClient();
        var quoteId = args["quoteId"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(quoteId)) throw new InvalidOperationException(QuoteRequired("quote_image", toolName));
        ImageQuoteEntry entry;
        lock (_imageQuoteLock)
        {
            if (!_imageQuotes.TryGetValue(quoteId, out entry!))
                throw new InvalidOperationException("Unknown or expired quote. Call quote_image first; quotes cannot be reused across restarts.");
        }
        if (entry.Operation != toolName)
            throw new InvalidOperationException($"Quote {quoteId} is for {entry.Operation}, not {toolName}. Call {entry.Operation} with it.");
        CheckQuoteStillHolds(args, session, entry.Quote, entry.Fingerprint, entry.ProjectPath, entry.Prompt, "quote_image");
        var sources = entry.Inputs.Where(i => i.Role != MaskRole).Select(i => i.MediaRef).ToList();
        var mask = entry.Inputs.FirstOrDefault(i => i.Role == MaskRole)?.MediaRef;
        if ((args["settings"] is { } settings && !JsonNode.DeepEquals(settings, entry.Settings))
            || (args["referenceMediaRefs"] is { } refs && !ParseStringArray(refs).SequenceEqual(sources))
            || (args["maskMediaRef"] is { } echoedMask && echoedMask.GetValue<string>() != mask))
            throw new InvalidOperationException("The settings or images differ from the accepted quote. Call quote_image again.");
        QuotedSources(session, entry.Inputs, "quote_image");
        return StartQuotedJob(session, args, entry.Quote, entry.Operation, entry.Prompt, "image", ClipType.image,
            new GenerationInput { SourceAssetIds = sources, MaskAssetId = mask });
    }

    /// <summary>
    /// The hosted watcher's settle step: a failed job marks its placeholder failed; a finished one lands its
    /// results into the project it was started in. True once the job needs no more watching.
    /// </summary>
    private static async Task<bool> SettleHostedAsync(HostedPendingJob job, HostedJobObservation observation, CancellationToken token)
    {
        if (observation.Kind == HostedWatchKind.Failed)
        {
            WriteHostedStatus(job, "failed: " + (observation.Reason ?? "The server said this generation failed."), observation.JobId ?? job.JobId, null);
            CompleteHostedSettlement(job.PlaceholderId);
            return true;
        }
        if (observation.Kind != HostedWatchKind.Succeeded) return false;
        var session = OpenHostedSession(job.ProjectPath);
        if (session?.PackagePath is not { } packagePath) return false;
        var urls = observation.ResultUrls is { Count: > 0 } seen ? seen.ToList() : job.ResultUrls ?? [];
        string jobId = observation.JobId ?? job.JobId ?? "";
        try
        {
            var service = GetGenerationService();
            if (job.Kind == "image")
                await LandImageOutputsAsync(session, job.PlaceholderId, packagePath, urls, jobId, token, service).ConfigureAwait(false);
            else
                await LandMediaOutputsAsync(session, job.PlaceholderId, packagePath, urls, jobId, ParseOutputType(job.OutputType), token, service).ConfigureAwait(false);
            RememberCharge(session, job.PlaceholderId, observation.CostCredits ?? job.CostCredits);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            WriteHostedStatus(job, "failed: " + ex.Message, jobId, urls);
        }
        CompleteHostedSettlement(job.PlaceholderId);
        return true;
    }

    /// <summary>
    /// Runs a generation tool for the Generate panel, bound to the project the panel showed: refused when that
    /// project is no longer the active one.
    /// </summary>
    public static ToolCallResult ExecuteGenerationForProject(ProjectSession project, string toolName, JsonObject args,
        string owner, CancellationToken cancellationToken = default)
    {
        if (!ReferenceEquals(ProjectHub.ActiveSession, project))
            return Error("The open project changed. Try again.");
        cancellationToken.ThrowIfCancellationRequested();
        return Execute(toolName, args);
    }
}
