/*
 * Tests the generation client, service, bridge and downloader, mostly against a StandInServer on a
 * free loopback port. xUnit builds a new instance for each test, so every test gets its own server
 * and working directory, and Dispose stops the server and deletes the directory. PollAsync and
 * FetchAsync let tests wait for a job and read its result files. Fake-mode and downloader tests
 * instead use BytesHandler, which always serves the same five bytes, together with a resolver that
 * returns one fixed address.
 */
using System.Net;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Dalrenor.Generation;
using GenerationServer;
using Xunit;

namespace Dalrenor.Tests.Generation;

public sealed class GenerationClientTests : IDisposable
{
    private readonly StandInServer _server;
    private readonly HttpGenerationClient _client;
    /// <summary>
    /// Field initializers run before the constructor body, so the directory already exists when the
    /// server is given a folder inside it.
    /// </summary>
    private readonly string _work = Directory.CreateTempSubdirectory("dalrenor-gen-test").FullName;

    public GenerationClientTests()
    {
        _server = new StandInServer(Loopback.FreePort(), Path.Combine(_work, "server"));
        _server.Start();
        _client = new HttpGenerationClient(_server.BaseUrl, "");
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_work, true);
    }

    private static async Task<BackendGenerationJob> PollAsync(IGenerationClient client, string jobId)
    {
        // Up to 600 polls, 50 ms apart, bound the wait to about 30 seconds before giving up with
        // the job id.
        for (var i = 0; i < 600; i++)
        {
            var job = await client.GetJobStatusAsync(jobId);
            if (job.Status is BackendGenerationStatus.Succeeded or BackendGenerationStatus.Failed) return job;
            await Task.Delay(50);
        }
        throw new TimeoutException(jobId);
    }

    private async Task<string> FetchAsync(string url, string name)
    {
        // RemoteMediaDownloader takes public HTTPS only, so the loopback result is read directly.
        using var http = new HttpClient();
        var path = Path.Combine(_work, name);
        // The whole result body is read into memory and then written to a file under the working
        // directory.
        await File.WriteAllBytesAsync(path, await http.GetByteArrayAsync(url));
        return path;
    }

    [Fact]
    public async Task HttpClientListsSubmitsPollsAndGetsAResultOfTheRequestedSize()
    {
        var models = await _client.ListModelsAsync();
        var image = Assert.Single(models, m => m.Kind == GenerationKind.Image);

        var jobId = await _client.SubmitGenerationAsync(image.Id,
            new ImageGenerationParams { Prompt = "a lighthouse", AspectRatio = "16:9", Resolution = "360p" });
        var job = await PollAsync(_client, jobId);

        Assert.Equal(BackendGenerationStatus.Succeeded, job.Status);
        var url = Assert.Single(job.ResultUrls!);
        Assert.True(ImageDimensions.TryRead(await FetchAsync(url, "still.png"), out var width, out var height));
        Assert.Equal((640, 360), (width, height));
    }

    [Fact]
    public async Task ProjectReferenceIsUploadedAndFeedsAnUpscaleJob()
    {
        var firstId = await _client.SubmitGenerationAsync("standin-image",
            new ImageGenerationParams { Prompt = "seed", AspectRatio = "1:1", Resolution = "64x64" });
        var package = Path.Combine(_work, "project");
        Directory.CreateDirectory(Path.Combine(package, "media"));
        File.Move(await FetchAsync((await PollAsync(_client, firstId)).ResultUrls![0], "seed.png"),
            Path.Combine(package, "media", "seed.png"));
        var manifest = new MediaManifest();
        manifest.Entries.Add(new MediaManifestEntry { Id = "R1", Type = ClipType.image, Source = MediaSource.Project("media/seed.png") });
        var service = new GenerationService(_client);
        var bridge = new GenerationBridge(new ProjectSession(new ProjectFile(), manifest, package), service);

        // Resolving R1 yields one reference URL, which becomes the upscale job's source.
        var reference = Assert.Single(await bridge.ResolveImageAsync("R1", "sharper", CancellationToken.None));
        var job = await service.PollJobAsync(
            await _client.SubmitGenerationAsync("standin-upscale", new UpscaleGenerationParams { SourceUrl = reference }),
            TimeSpan.FromMilliseconds(20), TimeSpan.FromSeconds(60));

        Assert.True(ImageDimensions.TryRead(await FetchAsync(job.ResultUrls![0], "up.png"), out var width, out var height));
        // The 64 × 64 seed comes back as 128 × 128.
        Assert.Equal((128, 128), (width, height));
        // An id that is not in the manifest makes ResolveVideoAsync throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => bridge.ResolveVideoAsync("R9", "", CancellationToken.None));
    }

    [Fact]
    public async Task ServerRefusalsSurfaceAsGenerationErrorsAndUnknownJobsAsNull()
    {
        // Video parameters sent to the image model are refused with status 400 and the code
        // invalid_params.
        var refused = await Assert.ThrowsAsync<GenerationException>(() => _client.SubmitGenerationAsync("standin-image",
            new VideoGenerationParams { Prompt = "wrong kind", Duration = 1, AspectRatio = "16:9" }));
        Assert.Equal(400, refused.StatusCode);
        Assert.Equal("invalid_params", refused.Code);

        // An unknown job id returns null instead of throwing.
        Assert.Null(await _client.GetJobStatusAsync("job-missing"));
    }

    [Fact]
    public async Task FakeModeRunsAJobAndLandsItsResultInThePackage()
    {
        // Fake mode as the program joins it: FakeGenerationClient, its own handler and a public resolver.
        var service = new GenerationService(new FakeGenerationClient(), new HttpClient(new BytesHandler()), 1 << 20,
            (_, _) => Task.FromResult(new[] { IPAddress.Parse("93.184.216.34") }));
        var model = (await service.Client.ListModelsAsync()).First(m => m.Kind == GenerationKind.Video);
        var jobId = await service.Client.SubmitGenerationAsync(model.Id, new VideoGenerationParams { Prompt = "waves", Duration = 5 });

        var job = await service.PollJobAsync(jobId, TimeSpan.FromMilliseconds(1), TimeSpan.FromSeconds(5));
        // The landed file name is built from the leading part of the id, as the assertion on the
        // path shows.
        var landed = await service.DownloadAndLandAssetAsync(job.ResultUrls![0], _work, "ABCDEF12-3456");

        Assert.StartsWith("https://fake-cdn.example/", job.ResultUrls[0]);
        Assert.Equal(Path.Combine(_work, "media", "gen-ABCDEF12.mp4"), landed);
        // The landed file holds BytesHandler's five bytes.
        Assert.Equal(5, new FileInfo(landed).Length);
        Assert.Null(await service.Client.GetJobStatusAsync("job-unknown"));
    }

    [Fact]
    public async Task FailedJobThrowsTheServersReason()
    {
        var service = new GenerationService(_client);
        var jobId = await _client.SubmitGenerationAsync("standin-upscale",
            new UpscaleGenerationParams { SourceUrl = _server.BaseUrl + "/files/missing.png" });

        var failed = await Assert.ThrowsAsync<GenerationException>(() =>
            service.PollJobAsync(jobId, TimeSpan.FromMilliseconds(20), TimeSpan.FromSeconds(30)));
        // The job's failure reason from the server becomes the exception message.
        Assert.Equal("sourceURL is not an upload of this server.", failed.Message);
    }

    [Fact]
    public async Task DownloaderReportsFinalAddressTypeAndLength()
    {
        // The program's fake mode joins the downloader this way: its own handler and a public resolver.
        using var http = new HttpClient(new BytesHandler());
        var target = Path.Combine(_work, "out.mp4");

        var result = await RemoteMediaDownloader.DownloadAsync(http, new Uri("https://cdn.example/a.mp4"), target, 1 << 20,
            hostResolver: (_, _) => Task.FromResult(new[] { IPAddress.Parse("93.184.216.34") }));

        // The handler never redirects, so the final address equals the requested one.
        Assert.Equal(new Uri("https://cdn.example/a.mp4"), result.FinalUri);
        Assert.Equal("video/mp4", result.ContentType);
        Assert.Equal(5, result.BytesWritten);
        // Without the supplied resolver, a loopback address is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            RemoteMediaDownloader.DownloadAsync(http, new Uri("https://127.0.0.1/a.mp4"), target, 1 << 20));

        // An interrupted download (2 of 5 bytes and its checkpoint) resumes from byte 2.
        var handler = new BytesHandler();
        File.WriteAllBytes(target, [1, 2]);
        // The checkpoint beside the target records the source identity joined with the size limit,
        // the ETag the handler sends, the full length of 5 and the content type.
        File.WriteAllText(target + ".download-state", $$"""{"Identity":"{{RemoteMediaDownloader.SourceIdentity(new Uri("https://cdn.example/a.mp4"))}}:{{1 << 20}}","ETag":"\"e\"","Length":5,"ContentType":"video/mp4"}""");
        await RemoteMediaDownloader.DownloadAsync(new HttpClient(handler), new Uri("https://cdn.example/a.mp4"), target, 1 << 20,
            hostResolver: (_, _) => Task.FromResult(new[] { IPAddress.Parse("93.184.216.34") }), resume: true);
        // Because the file already held 2 bytes, the resumed request asked for "bytes=2-" and the
        // result is all five bytes.
        Assert.Equal("bytes=2-", handler.Range);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(target));
    }

    private sealed class BytesHandler : HttpMessageHandler
    {
        /// <summary>
        /// Holds the Range header of the latest request, or null when there was none.
        /// </summary>
        public string? Range;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A range request is answered with 206 and the rest of the same five bytes.
            Range = request.Headers.Range?.ToString();
            var from = (int)(request.Headers.Range?.Ranges.First().From ?? 0);
            var content = new ByteArrayContent(new byte[] { 1, 2, 3, 4, 5 }[from..]);
            content.Headers.ContentType = new("video/mp4");
            // For example, a request from byte 2 gets bytes {3, 4, 5} with Content-Range bytes
            // 2-4/5 and status 206.
            if (from > 0) content.Headers.ContentRange = new(from, 4, 5);
            var response = new HttpResponseMessage(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK) { Content = content, RequestMessage = request };
            // The ETag matches the one in the resume checkpoint.
            response.Headers.ETag = new("\"e\"");
            return Task.FromResult(response);
        }
    }
}
