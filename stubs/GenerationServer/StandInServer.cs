// Stand-in generation server: GET /api/models, POST /api/generations/submit,
// GET /api/generations/status/{id}, POST /api/uploads, and GET /files/{name} for the results.
// Jobs go queued -> running -> succeeded (or failed) while ffmpeg renders the requested output.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GenerationServer;

public sealed class StandInServer : IDisposable
{
    private static readonly (string Id, string Kind, string Name, string Endpoint, string Shape)[] Models =
    [
        ("standin-video", "video", "Stand-in Video", "generate", "video"),
        ("standin-image", "image", "Stand-in Image", "generate", "images"),
        ("standin-audio", "audio", "Stand-in Audio", "generate", "video"),
        ("standin-upscale", "upscale", "Stand-in Upscale", "upscale", "video"),
    ];

    private sealed class Job
    {
        public required string Id;
        public string Status = "queued";
        public List<string> ResultUrls = new();
        public string? ErrorMessage;
        public double? CompletedAt;
    }

    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, Job> _jobs = new();
    private readonly string _root;

    public StandInServer(int port, string root)
    {
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _root = root;
        Directory.CreateDirectory(_root);
    }

    public string BaseUrl { get; }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) when (!_listener.IsListening) { return; }
                _ = Task.Run(() => HandleAsync(context));
            }
        });
    }

    public void Dispose() => _listener.Close();

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        try
        {
            if (request.HttpMethod == "GET" && path == "/api/models")
                await WriteJson(context, 200, new JsonArray(Models.Select(m => (JsonNode)new JsonObject
                {
                    ["id"] = m.Id, ["kind"] = m.Kind, ["displayName"] = m.Name,
                    ["allowedEndpoints"] = new JsonArray(m.Endpoint), ["responseShape"] = m.Shape, ["paidOnly"] = false,
                }).ToArray()));
            else if (request.HttpMethod == "POST" && path == "/api/generations/submit")
                await Submit(context);
            else if (request.HttpMethod == "GET" && path.StartsWith("/api/generations/status/", StringComparison.Ordinal))
            {
                if (!_jobs.TryGetValue(path["/api/generations/status/".Length..], out var job))
                    await WriteJson(context, 404, Error("not_found", "Unknown job."));
                else
                    await WriteJson(context, 200, new JsonObject
                    {
                        ["_id"] = job.Id, ["status"] = job.Status,
                        ["resultUrls"] = new JsonArray(job.ResultUrls.Select(u => (JsonNode)u).ToArray()),
                        ["errorMessage"] = job.ErrorMessage, ["costCredits"] = 0, ["completedAt"] = job.CompletedAt,
                    });
            }
            else if (request.HttpMethod == "POST" && path == "/api/uploads")
                await Upload(context);
            else if (request.HttpMethod == "GET" && path.StartsWith("/files/", StringComparison.Ordinal)
                && Path.GetFileName(path) is { Length: > 0 } name && File.Exists(Path.Combine(_root, name)))
            {
                context.Response.StatusCode = 200;
                await using var file = File.OpenRead(Path.Combine(_root, name));
                context.Response.ContentLength64 = file.Length;
                await file.CopyToAsync(context.Response.OutputStream);
                context.Response.Close();
            }
            else
                await WriteJson(context, 404, Error("not_found", $"No route for {request.HttpMethod} {path}."));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            await WriteJson(context, 400, Error("invalid_params", ex.Message));
        }
    }

    private async Task Submit(HttpListenerContext context)
    {
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        var body = JsonNode.Parse(await reader.ReadToEndAsync())?.AsObject()
            ?? throw new InvalidOperationException("Body must be a JSON object.");
        var model = body["model"]?.GetValue<string>() ?? throw new InvalidOperationException("model is required.");
        var parameters = body["parameters"]?.AsObject() ?? throw new InvalidOperationException("parameters is required.");
        var kind = parameters["kind"]?.GetValue<string>();
        if (!Models.Any(m => m.Id == model && m.Kind == kind))
            throw new InvalidOperationException($"Model '{model}' does not make '{kind}'.");
        var job = new Job { Id = "job-" + Guid.NewGuid().ToString("N") };
        _jobs[job.Id] = job;
        _ = Task.Run(() => Run(job, kind!, parameters));
        await WriteJson(context, 200, new JsonObject { ["jobId"] = job.Id });
    }

    private async Task Run(Job job, string kind, JsonObject p)
    {
        job.Status = "running";
        try
        {
            var outputs = new List<string>();
            switch (kind)
            {
                case "video":
                {
                    var (w, h) = Size(Text(p, "aspectRatio") ?? "16:9", Text(p, "resolution"), 480);
                    var seconds = Math.Max(1, p["duration"]?.GetValue<int>() ?? 5);
                    var args = $"-f lavfi -i testsrc2=size={w}x{h}:rate=24:duration={seconds}";
                    if (p["generateAudio"]?.GetValue<bool>() ?? true)
                        args += $" -f lavfi -i sine=frequency=440:duration={seconds} -c:a aac -shortest";
                    outputs.Add(await Render(job, ".mp4", args + " -c:v libx264 -pix_fmt yuv420p"));
                    break;
                }
                case "image":
                {
                    var (w, h) = Size(Text(p, "aspectRatio") ?? "1:1", Text(p, "resolution"), 512);
                    for (var i = 0; i < Math.Max(1, p["numImages"]?.GetValue<int>() ?? 1); i++)
                        outputs.Add(await Render(job, ".png", $"-f lavfi -i testsrc2=size={w}x{h} -frames:v 1"));
                    break;
                }
                case "audio":
                {
                    var seconds = Math.Max(1, p["durationSeconds"]?.GetValue<int>() ?? 10);
                    outputs.Add(await Render(job, ".mp3", $"-f lavfi -i sine=frequency=330:duration={seconds}"));
                    break;
                }
                default:
                {
                    var source = Text(p, "sourceURL") ?? throw new InvalidOperationException("sourceURL is required.");
                    var local = Path.Combine(_root, Path.GetFileName(new Uri(source).AbsolutePath));
                    if (!File.Exists(local)) throw new InvalidOperationException("sourceURL is not an upload of this server.");
                    var still = Path.GetExtension(local).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".webp";
                    outputs.Add(await Render(job, still ? ".png" : ".mp4",
                        $"-i \"{local}\" -vf scale=iw*2:ih*2" + (still ? " -frames:v 1" : " -c:v libx264 -pix_fmt yuv420p")));
                    break;
                }
            }
            job.ResultUrls = outputs;
            job.CompletedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
            job.Status = "succeeded";
        }
        catch (Exception ex)
        {
            job.ErrorMessage = ex.Message;
            job.Status = "failed";
        }
    }

    private async Task<string> Render(Job job, string extension, string arguments)
    {
        var name = $"{job.Id}-{Guid.NewGuid():N}{extension}";
        var start = new ProcessStartInfo("ffmpeg", $"-hide_banner -loglevel error -y {arguments} \"{Path.Combine(_root, name)}\"")
        {
            RedirectStandardError = true,
        };
        using var process = Process.Start(start) ?? throw new InvalidOperationException("ffmpeg could not start.");
        var errors = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0) throw new InvalidOperationException("ffmpeg failed: " + errors.Trim());
        return $"{BaseUrl}/files/{name}";
    }

    private async Task Upload(HttpListenerContext context)
    {
        var type = context.Request.ContentType ?? "";
        var marker = type.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
        if (marker < 0) throw new InvalidOperationException("Expected multipart/form-data.");
        var boundary = Encoding.ASCII.GetBytes("--" + type[(marker + 9)..].Trim('"'));
        using var buffer = new MemoryStream();
        await context.Request.InputStream.CopyToAsync(buffer);
        var data = buffer.ToArray();
        // The one part named "file": its headers end at a blank line, its bytes at the next boundary.
        var headerEnd = IndexOf(data, "\r\n\r\n"u8.ToArray(), 0);
        var end = headerEnd < 0 ? -1 : IndexOf(data, boundary, headerEnd);
        if (end < 0) throw new InvalidOperationException("Malformed multipart body.");
        var headers = Encoding.UTF8.GetString(data, 0, headerEnd);
        if (!headers.Contains("name=\"file\"") && !headers.Contains("name=file"))
            throw new InvalidOperationException("The upload field must be named \"file\".");
        var fileName = headers.Split("filename=", 2) is [_, var rest] ? rest.Split(';', '\r')[0].Trim('"', ' ') : "upload.bin";
        var name = $"upload-{Guid.NewGuid():N}{Path.GetExtension(fileName)}";
        await File.WriteAllBytesAsync(Path.Combine(_root, name), data[(headerEnd + 4)..(end - 2)]);
        await WriteJson(context, 200, new JsonObject { ["url"] = $"{BaseUrl}/files/{name}" });
    }

    private static int IndexOf(byte[] data, byte[] pattern, int from)
    {
        for (var i = from; i <= data.Length - pattern.Length; i++)
            if (data.AsSpan(i, pattern.Length).SequenceEqual(pattern)) return i;
        return -1;
    }

    /// <summary>Picture size from "W:H" and a resolution such as "720p", "1080", "2K" or "1280x720"; both sides even.</summary>
    private static (int W, int H) Size(string aspect, string? resolution, int defaultHeight)
    {
        var res = (resolution ?? "").Trim().ToLowerInvariant();
        if (res.Split('x') is [var ws, var hs] && int.TryParse(ws, out var fw) && int.TryParse(hs, out var fh))
            return (fw / 2 * 2, fh / 2 * 2);
        var ratio = aspect.Split(':') is [var a, var b]
            && double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var y) && x > 0 && y > 0
            ? x / y : throw new FormatException($"aspectRatio '{aspect}' is not W:H.");
        var height = res.EndsWith('k') && double.TryParse(res[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var k)
            ? (int)(k * 1024 / Math.Max(ratio, 1))
            : int.TryParse(res.TrimEnd('p'), out var p) ? p : defaultHeight;
        return ((int)Math.Round(height * ratio / 2) * 2, height / 2 * 2);
    }

    private static string? Text(JsonObject p, string name) =>
        p[name] is JsonValue v && v.TryGetValue(out string? s) && !string.IsNullOrWhiteSpace(s) ? s : null;

    private static JsonObject Error(string code, string message) => new() { ["code"] = code, ["message"] = message };

    private static async Task WriteJson(HttpListenerContext context, int status, JsonNode body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }
}
