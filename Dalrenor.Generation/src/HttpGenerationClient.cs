/*
 * Wraps a remote generation service reached over HTTP. It can list catalog models, submit
 * generation jobs, poll job status and upload reference files. The constructor fixes the base
 * address, an optional bearer key and the JSON settings once. Every call then builds its URL
 * through NormalizeUrl and sends it through the same HttpClient. Each response body goes through
 * ReadSuccessStringAsync, which throws on a failing status or an error payload before anything is
 * deserialized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Dalrenor.Core.IO;

namespace Dalrenor.Generation
{
    public class HttpGenerationClient : IGenerationClient
    {
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;
        private readonly string? _apiKey;
        private readonly JsonSerializerOptions _jsonOptions;

        public HttpGenerationClient(string? baseUrl = null, string? apiKey = null, HttpClient? httpClient = null)
        {
            // An empty or whitespace-only baseUrl counts as absent, so the environment value is
            // used instead.
            var candidate = string.IsNullOrWhiteSpace(baseUrl)
                ? EnvCompat.Get("DALRENOR_API_BASE_URL")
                : baseUrl;
            if (string.IsNullOrWhiteSpace(candidate))
            {
                // No silent destination: the endpoint is never guessed; it
                // is passed in or taken from the environment.
                throw new ArgumentException(
                    "A generation endpoint URL is required: pass one or set DALRENOR_API_BASE_URL.",
                    nameof(baseUrl));
            }
            _baseUrl = candidate.Trim();
            // Only a null apiKey falls back to the environment; an empty string passed in is kept,
            // and then no Authorization header is set below.
            _apiKey = apiKey ?? EnvCompat.Get("DALRENOR_API_KEY");

            // When the caller supplies the HttpClient, the bearer header below goes into that
            // client's default headers, so every other request sent through it carries the key
            // too.
            _httpClient = httpClient ?? new HttpClient();

            // Property names are written in camel case and read case-insensitively, and null
            // members are dropped from request bodies, so a null projectId is left out of the
            // submit payload.
            _jsonOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                PropertyNameCaseInsensitive = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };

            if (!string.IsNullOrEmpty(_apiKey))
            {
                _httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", _apiKey);
            }
        }

        private string NormalizeUrl(string path) => $"{_baseUrl.TrimEnd('/')}/{path.TrimStart('/')}";

        public async Task<List<CatalogEntry>> ListModelsAsync(CancellationToken cancellationToken = default)
        {
            var url = NormalizeUrl("api/models");
            using var response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
            // A body of JSON null deserializes to null, so the method returns an empty list rather
            // than null.
            return JsonSerializer.Deserialize<List<CatalogEntry>>(
                       await ReadSuccessStringAsync(response, cancellationToken).ConfigureAwait(false),
                       _jsonOptions)
                   ?? new List<CatalogEntry>();
        }

        public async Task<string> SubmitGenerationAsync(string model, BackendGenerationParams parameters, string? projectId = null, CancellationToken cancellationToken = default)
        {
            var url = NormalizeUrl("api/generations/submit");
            // With the camel-case policy, this serializes as an object with the keys model,
            // parameters and projectId.
            var payload = new { model, parameters, projectId };
            var content = new StringContent(JsonSerializer.Serialize(payload, _jsonOptions), Encoding.UTF8, "application/json");
            using var response = await _httpClient.PostAsync(url, content, cancellationToken).ConfigureAwait(false);
            var result = JsonSerializer.Deserialize<SubmitResult>(
                             await ReadSuccessStringAsync(response, cancellationToken).ConfigureAwait(false),
                             _jsonOptions)
                         ?? throw new InvalidOperationException("Failed to parse submit generation response");
            // A body without a jobId field still parses, and the empty-string default is returned
            // as the id.
            return result.JobId;
        }

        public async Task<BackendGenerationJob?> GetJobStatusAsync(string jobId, CancellationToken cancellationToken = default)
        {
            var url = NormalizeUrl($"api/generations/status/{jobId}");
            using var response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
            // The 404 check comes before ReadSuccessStringAsync, so an unknown job returns null
            // instead of throwing; any other failing status still throws.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return null;
            }

            return JsonSerializer.Deserialize<BackendGenerationJob>(
                await ReadSuccessStringAsync(response, cancellationToken).ConfigureAwait(false),
                _jsonOptions);
        }

        public async Task<string> UploadReferenceAsync(string filePath, string contentType, CancellationToken cancellationToken = default)
        {
            var url = NormalizeUrl("api/uploads");
            // The file stream, the multipart body and the file part all stay open until the
            // request has completed, and are disposed when the method returns.
            using var fileStream = File.OpenRead(filePath);
            using var content = new MultipartFormDataContent();
            using var fileContent = new StreamContent(fileStream);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            // The form field is named "file" and carries only the file name, without its
            // directory.
            content.Add(fileContent, "file", Path.GetFileName(filePath));

            using var response = await _httpClient.PostAsync(url, content, cancellationToken).ConfigureAwait(false);
            var result = JsonSerializer.Deserialize<UrlResponse>(
                             await ReadSuccessStringAsync(response, cancellationToken).ConfigureAwait(false),
                             _jsonOptions)
                         ?? throw new InvalidOperationException("Failed to upload reference");
            return result.Url;
        }

        private static async Task<string> ReadSuccessStringAsync(
            HttpResponseMessage response,
            CancellationToken cancellationToken)
        {
            // The status is checked first; the body is then checked for an error payload even when
            // the status code indicated success.
            await GenerationHttpErrors.ThrowIfUnsuccessfulAsync(response, cancellationToken)
                .ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            GenerationHttpErrors.ThrowIfErrorPayload(body);
            return body;
        }

        /// <summary>
        /// A field missing from the response leaves this property at its empty-string default
        /// rather than null.
        /// </summary>
        private class SubmitResult
        {
            [JsonPropertyName("jobId")]
            public string JobId { get; set; } = "";
        }

        private class UrlResponse
        {
            [JsonPropertyName("url")]
            public string Url { get; set; } = "";
        }
    }
}
