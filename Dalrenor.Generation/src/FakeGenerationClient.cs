/*
 * Answers generation client calls from memory: a fixed three-model catalog, jobs kept in a
 * dictionary by id, and upload URLs built from the file name. A job advances only when its status
 * is read, so it reaches success through a submit followed by repeated status reads. The submitted
 * model, parameters and project id are ignored.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrenor.Generation
{
    public class FakeGenerationClient : IGenerationClient
    {
        /// <summary>
        /// Settable so a caller can replace the catalog; ListModelsAsync returns this same list
        /// instance.
        /// </summary>
        public List<CatalogEntry> Models { get; set; } =
        [
            new() { Id = "video-gen-v1", Kind = GenerationKind.Video, DisplayName = "Dalrenor Video V1", AllowedEndpoints = ["generate"], ResponseShape = "video", PaidOnly = false },
            new() { Id = "image-gen-v1", Kind = GenerationKind.Image, DisplayName = "Dalrenor Image V1", AllowedEndpoints = ["generate"], ResponseShape = "images", PaidOnly = false },
            new() { Id = "upscale-v1", Kind = GenerationKind.Upscale, DisplayName = "Dalrenor Upscale V1", AllowedEndpoints = ["upscale"], ResponseShape = "video", PaidOnly = false },
        ];

        /// <summary>
        /// Each job with the number of status reads it has had; that count drives its progress.
        /// </summary>
        private readonly Dictionary<string, (BackendGenerationJob job, int polls)> _jobs = [];

        public Task<System.Collections.Generic.List<CatalogEntry>> ListModelsAsync(CancellationToken cancellationToken = default)
            => Task.FromResult(Models);

        public Task<string> SubmitGenerationAsync(string model, BackendGenerationParams parameters, string? projectId = null, CancellationToken cancellationToken = default)
        {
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
            // An id this instance never issued reads as no job rather than an error.
            if (!_jobs.TryGetValue(jobId, out var entry))
                return Task.FromResult<BackendGenerationJob?>(null);

            var (job, polls) = entry;
            // Trace: submit stores 0; the first read makes 1 and stays Queued, the second makes 2
            // and turns Running, the third makes 3 and succeeds with one result URL and a
            // Unix-seconds completion time.
            polls++;

            if (job.Status == BackendGenerationStatus.Queued && polls >= 2)
                job.Status = BackendGenerationStatus.Running;
            else if (job.Status == BackendGenerationStatus.Running && polls >= 3)
            {
                job.Status      = BackendGenerationStatus.Succeeded;
                job.ResultUrls  = ["https://fake-cdn.example/assets/output.mp4"];
                job.CompletedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }

            // The tuple was deconstructed into locals, so the raised count must be stored back or
            // every read would see 0.
            _jobs[jobId] = (job, polls);
            return Task.FromResult<BackendGenerationJob?>(job);
        }

        /// <summary>
        /// The file is not read; only its name ends the returned URL, after a random hex prefix.
        /// </summary>
        public Task<string> UploadReferenceAsync(string filePath, string contentType, CancellationToken cancellationToken = default)
        {
            var fileName = System.IO.Path.GetFileName(filePath);
            return Task.FromResult<string>($"https://fake-cdn.example/uploads/{Guid.NewGuid():N}_{fileName}");
        }
    }
}
