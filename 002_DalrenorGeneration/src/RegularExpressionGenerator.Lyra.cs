using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Dalrenor.Core.Models;

namespace Dalrenor.Generation
{
    public class FakeGenerationClient : IGenerationClient
    {
        public List<CatalogEntry> Models { get; set; } =
        [
            new() { Id = "video-gen-v1", Kind = GenerationKind.Video, DisplayName = "Dalrenor Video V1", AllowedEndpoints = ["generate"], ResponseShape = "video", PaidOnly = false },
            new() { Id = "image-gen-v1", Kind = GenerationKind.Image, DisplayName = "Dalrenor Image V1", AllowedEndpoints = ["generate"], ResponseShape = "images", PaidOnly = false },
            new() { Id = "upscale-v1", Kind = GenerationKind.Upscale, DisplayName = "Dalrenor Upscale V1", AllowedEndpoints = ["upscale"], ResponseShape = "video", PaidOnly = false },
        ];

        private readonly Dictionary<string, (BackendGenerationJob job, int polls)> _jobs = [];

        public Task<System.Collections.Generic.List<CatalogEntry>> ListModelsAsync(CancellationToken cancellationToken = default)
            => Task.FromResult(Models);

        public Task<string> SubmitGenerationAsync(string model, BackendGenerationParams parameters, string? projectId = null, CancellationToken cancellationToken = default)
        {
            // The "N" format gives 32 hex digits with no hyphens, so ids are unique per submit and
            // URL-friendly.
            var id = $"job-{Guid.NewGuid():N}";
            var job = new BackendGenerationJob
            {
                Id          = id,
                Status      = BackendGenerationStatus.Queued,
                CostCredits = 10,
            };
            _jobs[id] = (job, 0);
            return Task.FromResult(id);
        }

        public Task<BackendGenerationJob?> GetJobStatusAsync(string jobId, CancellationToken cancellationToken = default)
        {
            // Unknown ids return null rather than throwing, standing for a job the backend doesn't
            // know.
            if (!_jobs.TryGetValue(jobId, out var entry))
                return Task.FromResult<BackendGenerationJob?>(null);

            // The tuple is copied out, so the incremented count must be written back below or
            // every poll would see the same count.
            var (job, polls) = entry;
            polls++;

            // Simulated lifecycle by poll count: the 2nd poll moves Queued to Running, the 3rd
            // moves Running to Succeeded, and later polls leave a finished job unchanged.
            if (job.Status == BackendGenerationStatus.Queued && polls >= 2)
                job.Status = BackendGenerationStatus.Running;
            else if (job.Status == BackendGenerationStatus.Running && polls >= 3)
            {
                job.Status      = BackendGenerationStatus.Succeeded;
                job.ResultUrls  = ["https://fake-cdn.example/assets/output.mp4"];
                job.CompletedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }

            _jobs[jobId] = (job, polls);
            return Task.FromResult<BackendGenerationJob?>(job);
        }

        public Task<string> UploadReferenceAsync(string filePath, string contentType, CancellationToken cancellationToken = default)
        {
            var fileName = System.IO.Path.GetFileName(filePath);
            return Task.FromResult<string>($"https://fake-cdn.example/uploads/{Guid.NewGuid():N}_{fileName}");
        }
    }
}
namespace Dalrenor.Generation
{
    /// <summary>Builds hosted-backend submit outputs for a composer draft (model + settings → command + JSON body).</summary>
    public static class GenerationComposerSubmission
    {
        public static (string Method, JsonObject Body) BuildHostedMediaSubmit(
            GenerationKind kind,
            string quoteId,
            int maxCredits,
            string modelId,
            string operation,
            string prompt,
            bool acceptsPrompt)
        {
            // Image jobs are rejected here; this hosted path handles only video, audio and
            // upscale.
            var method = kind switch
            {
                GenerationKind.Video => "generate_video",
                GenerationKind.Audio => "generate_audio",
                GenerationKind.Upscale => "upscale_media",
                _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Hosted media submit supports video, audio, and upscale only."),
            };

            var body = new JsonObject
            {
                ["quoteId"]    = quoteId,
                ["maxCredits"] = maxCredits,
                ["model"]      = modelId,
                ["operation"]  = operation,
            };
            // Upscale never sends a prompt, even when acceptsPrompt is true.
            if (method != "upscale_media" && acceptsPrompt)
                body["prompt"] = prompt;

            return (method, body);
        }

        public static (string Method, JsonObject Body) BuildLegacySubmit(
            GenerationKind kind,
            string modelId,
            string prompt,
            JsonObject settings,
            IReadOnlyList<string> references,
            ClipType? firstReferenceType)
        {
            // The prompt is trimmed before the emptiness check, so whitespace-only prompts are
            // rejected for every kind except upscale.
            var trimmed = prompt.Trim();
            if (trimmed.Length == 0 && kind != GenerationKind.Upscale)
                throw new InvalidOperationException("Enter a prompt.");

            var body = new JsonObject { ["model"] = modelId };
            if (kind != GenerationKind.Upscale)
                body["prompt"] = trimmed;
            if ((kind == GenerationKind.Video || kind == GenerationKind.Audio)
                && settings["duration"] is { } durNode)
            {
                // Duration is parsed from the node's text, so both a JSON number and a numeric
                // string are accepted; zero, negative or non-integer values are rejected.
                if (!int.TryParse(durNode.ToString(), out var dur) || dur <= 0)
                    throw new InvalidOperationException("Duration must be a positive number of seconds.");
                body["duration"] = dur;
            }
            if ((kind == GenerationKind.Image || kind == GenerationKind.Video)
                && settings["aspect_ratio"] is { } ratioNode)
            {
                body["aspectRatio"] = ratioNode.ToString();
            }
            if (kind == GenerationKind.Audio)
            {
                foreach (var key in new[] { "voice", "lyrics" })
                {
                    // Cloned because a JsonNode can have only one parent, and it already belongs
                    // to settings.
                    if (settings[key] is { } n) body[key] = n.DeepClone();
                }
            }
            // Only the first reference is used. It is sent as a start frame when that reference is
            // an image, and otherwise, including when the type is null, as a source video.
            if (kind == GenerationKind.Video && references.Count > 0)
                body[firstReferenceType == ClipType.image ? "startFrameMediaRef" : "sourceVideoMediaRef"] = references[0];
            if (kind == GenerationKind.Upscale)
            {
                // Upscale needs exactly one source; zero or several references are rejected.
                if (references.Count != 1)
                    throw new InvalidOperationException("Choose one source to upscale.");
                body["mediaRef"] = references[0];
            }
            var method = kind switch
            {
                GenerationKind.Image => "generate_image",
                GenerationKind.Video => "generate_video",
                GenerationKind.Audio => "generate_audio",
                _ => "upscale_media",
            };
            return (method, body);
        }
    }
}
namespace Dalrenor.Generation
{
    /// <summary>
    /// Describes the composer footer's generation-estimate state.
    /// </summary>
    public sealed record GenerationCreditEstimate(
        GenerationCreditEstimatePhase Phase,
        bool ShowSpinner,
        string Label,
        bool IsError,
        bool IsSubtle,
        bool IsInteractive,
        string AutomationName,
        string ToolTip)
    {
        /// <summary>
        /// Derives the complete generation-estimate state in one transition.
        /// </summary>
        public static GenerationCreditEstimate Resolve(
            bool loading, bool busy,
            bool hasModel, bool hasHostedQuote,
            bool quoting, bool pendingQuote,
            int? quotedCredits,
            bool canCheckPrice, bool canCover,
            long? availableCredits = null)
        {
            const string cancel = "Free to cancel until rendering starts.";
            if (loading)
                return new GenerationCreditEstimate(
                    GenerationCreditEstimatePhase.Loading, false, "—", false, true, false,
                    "Loading generation models", "Loading available models");
            if (busy)
            {
                var label = quotedCredits is { } credits ? FormatCredits(credits) : "Submitting";
                var name = quotedCredits is { } cost
                    ? "Submitting generation for " + FormatCredits(cost)
                    : "Submitting generation";
                return new GenerationCreditEstimate(
                    GenerationCreditEstimatePhase.Submitting, true, label, false, false, false,
                    name, "Submitting generation…");
            }
            // Estimating is checked before the model and quote checks so a pending or running
            // quote always shows the spinner. Loading and busy still take precedence over it.
            if (hasHostedQuote && (quoting || pendingQuote))
            {
                var tip = quoting
                    ? $"Estimating generation cost… {cancel}"
                    : $"Estimating generation cost… Click to check now. {cancel}";
                return new GenerationCreditEstimate(
                    GenerationCreditEstimatePhase.Estimating, true, "credits", false, false,
                    !quoting && canCheckPrice,
                    "Estimating generation credits", tip);
            }
            if (!hasModel)
                return new GenerationCreditEstimate(
                    GenerationCreditEstimatePhase.Unavailable, false, "—", false, true, false,
                    "No generation model selected",
                    "Choose a generation model");
            if (!hasHostedQuote)
                return new GenerationCreditEstimate(
                    GenerationCreditEstimatePhase.ProviderBilling, false, "Provider billing", false, true, false,
                    "Provider billing", "Uses your configured provider billing");

            if (quotedCredits is { } credits2)
            {
                var label = FormatCredits(credits2);
                // Insufficient balance is shown only for a quoted price; the tip names the
                // available balance only when it is known, e.g. "Needs 12 credits; 5 available".
                var error = !canCover;
                var tip = error
                    && availableCredits is { } available
                        ? $"Needs {label}; {available} available. Click to check generation price. {cancel}"
                        : $"Check generation price. {cancel}";
                return new GenerationCreditEstimate(
                    GenerationCreditEstimatePhase.Quoted, false, label, error, false, canCheckPrice,
                    error ? label + ", insufficient balance" : label + ", check generation price", tip);
            }
            return new GenerationCreditEstimate(
                GenerationCreditEstimatePhase.Idle, false, "— credits", false, true, canCheckPrice,
                "Check generation price", "Check generation price. " + cancel);
        }

        private static string FormatCredits(int credits)
            => credits == 1 ? "1 credit" : $"{credits} credits";
    }
}
namespace Dalrenor.Generation
{
    /// <summary>
    /// Owns the composer-bound hosted quote lifecycle. Callers supply the draft context and
    /// retain authority for creating the request and applying its response.
    /// </summary>
    public sealed class GenerationDraftQuote
    {
        private object? _project;
        private string? _owner;

        public long Revision { get; private set; }
        public long? InFlightRevision { get; private set; }
        /// <summary>
        /// True only while the quote started by the latest BeginQuote is outstanding; any
        /// Invalidate bumps Revision, so a pending request stops counting as quoting the moment the
        /// draft changes.
        /// </summary>
        public bool IsQuoting => InFlightRevision == Revision;
        public string? QuoteId { get; private set; }
        public int Credits { get; private set; }
        public DateTimeOffset ExpiresAt { get; private set; }

        public void SetContext(object? project, string owner)
        {
            // Project is compared by reference and owner by value; re-setting the same context
            // keeps the current quote instead of forcing a new revision.
            if (ReferenceEquals(_project, project) && _owner == owner) return;
            _project = project;
            _owner = owner;
            Invalidate();
        }

        public void Invalidate()
        {
            Revision++;
            InFlightRevision = null;
            QuoteId = null;
            Credits = 0;
            ExpiresAt = default;
        }

        public long BeginQuote()
        {
            // Starting a quote discards the previous quote and moves to a new revision, e.g.
            // Revision 4 becomes 5 and 5 is returned as the token for Accept and EndQuote.
            Invalidate();
            InFlightRevision = Revision;
            return Revision;
        }

        public void EndQuote(long revision)
        {
            // Ignores stale revisions so finishing an old request never clears the marker of a
            // newer one.
            if (InFlightRevision == revision)
                InFlightRevision = null;
        }

        /// <summary>
        /// Applies a quote response only if it belongs to the current revision; a response for an
        /// older revision returns false and leaves state untouched, so a slow reply can't overwrite
        /// a newer draft. The in-flight marker clears before validation, so a blank id, negative
        /// credits or an already-expired quote still ends the spinner but stores nothing.
        /// </summary>
        public bool Accept(long revision, string? id, int credits, DateTimeOffset expiry, DateTimeOffset now)
        {
            if (revision != Revision) return false;
            InFlightRevision = null;
            if (string.IsNullOrWhiteSpace(id) || credits < 0 || expiry <= now) return false;

            QuoteId = id;
            Credits = credits;
            ExpiresAt = expiry;
            return true;
        }

        /// <summary>
        /// A quote with zero credits is still valid; expiry is exclusive, so a quote is invalid at
        /// the exact ExpiresAt instant.
        /// </summary>
        public bool IsValid(DateTimeOffset now) => QuoteId is not null && ExpiresAt > now;
    }
}
namespace Dalrenor.Generation
{
    /// <summary>Generation-specific contract failure.</summary>
    public sealed class GenerationException(
        string message,
        int? statusCode = null,
        string? errorCode = null) : InvalidOperationException(message)
    {
        public int? StatusCode { get; } = statusCode;
        public string? Code { get; } = errorCode;
    }
}
