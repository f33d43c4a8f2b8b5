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
    /// <summary>An accepted image quote and what it was accepted against.</summary>
    private sealed record ImageQuoteEntry(
        string QuoteId, string Model, string Operation, string Prompt, string Fingerprint, string? ProjectPath,
        long Credits, DateTimeOffset AcceptedAt);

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
    /// quote_image: checks the model and operation against the hosted image catalog. The image gateway client
    /// offers no quote call, so a price can't be had and the call says so rather than inventing one.
    /// </summary>
    private static object QuoteImage(JsonObject args)
    {
        GetSession();
        GetImageClient();
        string model = args["model"]?.GetValue<string>() ?? throw new InvalidOperationException("model is required. Pick one from list_models.");
        string operation = args["operation"]?.GetValue<string>() ?? HostedImageOperations.Generate;
        if (!IsImagesOperation(operation))
            throw new InvalidOperationException($"Unknown image operation '{operation}'. Use generate_image or edit_image.");
        var catalog = GetImageCatalogAsync().GetAwaiter().GetResult();
        var profile = catalog.Get(model) ?? throw new InvalidOperationException($"Unknown hosted image model '{model}'.");
        if (!catalog.IsAvailable(profile, operation))
            throw new InvalidOperationException(profile.Operation(operation)?.UnavailableReason ?? profile.UnavailableReason
                ?? $"{profile.DisplayName} can't take {operation} for this account now.");
        throw new InvalidOperationException("The hosted image gateway in this build gives no prices, so no image quote can be made.");
    }

    /// <summary>generate_image (quoted) and edit_image: spends an accepted quote_image quote.</summary>
    private static object SubmitImageJob(JsonObject args, string toolName)
    {
        GetSession();
        GetImageClient();
        var quoteId = args["quoteId"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(quoteId)) throw new InvalidOperationException(QuoteRequired("quote_image", toolName));
        lock (_imageQuoteLock)
        {
            if (!_imageQuotes.ContainsKey(quoteId))
                throw new InvalidOperationException("Unknown or expired quote. Call quote_image first; quotes cannot be reused across restarts.");
        }
        throw new InvalidOperationException("The hosted image gateway in this build takes no image jobs.");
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
        var urls = observation.ResultUrls?.ToList() ?? job.ResultUrls ?? [];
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
