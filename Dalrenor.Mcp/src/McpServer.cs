using System.Text.Json;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Dalrenor.Core.Editing;
using Dalrenor.Core.Agent;
using Dalrenor.Core.Agent.Skills;
using Dalrenor.Core.Session;

namespace Dalrenor.Mcp
{
    public class McpServer
    {
        private HttpListener? _listener;
        private readonly int _port;
        private readonly string _host;
        private bool _isRunning;
        private CancellationTokenSource? _cts;

        /// <summary>
        /// Cap on a request body, in characters.
        /// </summary>
        private const int MaxRequestBodyChars = 20 * 1024 * 1024;

        public bool IsRunning => _isRunning;
        public int Port => _port;

        /// <summary>
        /// Asks the user's consent for a tool that reached Dalrenor through MCP, since those calls have
        /// no panel chat to speak for the user.
        /// </summary>
        public IAgentToolConsent? ExternalConsent { get; set; }

        public string AuthToken { get; }

        /// <summary>
        /// Serializes dispatch, so external requests run one at a time in the order they reach the lock.
        /// </summary>
        private readonly SemaphoreSlim _requestGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Whether external agents may do anything, read from the user's preference on each call so the
        /// Settings → MCP picker takes effect without restarting the server. If reading it fails, the
        /// server falls back to ask.
        /// </summary>
        public Func<McpExternalAccess> AccessMode { get; set; } =
            () => McpPreferences.ReadExternalAccess(null);

        /// <summary>
        /// The most Dalrenor waits on the model catalog before giving up on it.
        /// </summary>
        public TimeSpan ModelResourceTimeout { get; set; } = TimeSpan.FromSeconds(10);

        public McpServer(string host = "127.0.0.1", int? port = null, string? authToken = null)
        {
            if (!IsLoopbackHost(host))
            {
                throw new ArgumentException("MCP host must be a loopback address.", nameof(host));
            }

            int resolvedPort = port ?? McpDefaults.Port;
            if (resolvedPort < 1 || resolvedPort > 65535)
            {
                throw new ArgumentOutOfRangeException(nameof(port));
            }

            _host = host;
            _port = resolvedPort;
            // The token is trimmed so a pasted value with stray whitespace still matches the
            // header. A blank value gets a fresh token instead.
            AuthToken = string.IsNullOrWhiteSpace(authToken) ? McpPreferences.NewAuthToken() : authToken.Trim();
        }

        public void Start()
        {
            if (_isRunning) return;

            _cts = new CancellationTokenSource();
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://{_host}:{_port}/");
            _listener.Start();
            _isRunning = true;

            // The loop is fire-and-forget, so Start returns once the listener is bound. A port
            // already in use throws from _listener.Start above.
            _ = Task.Run(() => ListenLoopAsync(_cts.Token));
        }

        public void Stop()
        {
            if (!_isRunning) return;

            // The flag is cleared before the listener stops, so the loop reads the exception from
            // GetContextAsync as shutdown and leaves.
            _isRunning = false;
            _cts?.Cancel();

            try
            {
                if (_listener is not null && _listener.IsListening)
                {
                    _listener.Stop();
                    _listener.Close();
                }
            }
            catch (Exception)
            {
                // Ignored
            }
            finally
            {
                _cts?.Dispose();
                _cts = null;
            }
        }

        private async Task ListenLoopAsync(CancellationToken token)
        {
            while (_isRunning && _listener is not null && _listener.IsListening)
            {
                try
                {
                    if (token.IsCancellationRequested) break;

                    var context = await _listener.GetContextAsync();
                    // Each request gets its own task, so a consent dialog on one does not block
                    // accepting the next. Ordering is imposed later by _requestGate.
                    _ = Task.Run(() => HandleRequestAsync(context), token);
                }
                catch (Exception)
                {
                    // Other accept failures are swallowed and the loop keeps listening while the
                    // server is still running.
                    if (token.IsCancellationRequested || !_isRunning)
                        break;
                }
            }
        }

        private async Task HandleRequestAsync(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;

            // Browser calls from a non-loopback origin are refused before routing, and the bearer token
            // gives each server its own unguessable endpoint identity.
            var origin = request.Headers["Origin"];
            // A request with no Origin header, which is what a non-browser client sends, skips
            // this check and still needs the token.
            if (!string.IsNullOrWhiteSpace(origin) && !IsLoopbackOrigin(origin))
            {
                await WriteJsonResponseAsync(response, HttpStatusCode.Forbidden,
                    new { error = "Browser origin is not allowed to access the Dalrenor MCP server." });
                return;
            }

            // CORS preflight
            if (request.HttpMethod == "OPTIONS")
            {
                // Preflight is answered before the token check because a browser never sends
                // custom headers on a preflight. Non-loopback origins were already refused above.
                response.StatusCode = 204;
                response.Close();
                return;
            }

            try
            {
                var path = request.Url?.AbsolutePath ?? "/";
                var routePath = path.TrimEnd('/');

                if (request.HttpMethod == "GET")
                {
                    if (routePath == "/.well-known/oauth-protected-resource")
                    {
                        await WriteJsonResponseAsync(response, HttpStatusCode.OK,
                            new { resource = $"http://{_host}:{_port}" });
                    }
                    else if (routePath == "" || routePath == "/health")
                    {
                        await WriteJsonResponseAsync(response, HttpStatusCode.OK, new { status = "healthy" });
                    }
                    else if (routePath == "/mcp")
                    {
                        // Spec-correct: GET on the MCP endpoint opens an SSE stream. Dalrenor serves plain
                        // JSON-RPC and has nothing to stream, so say 405 with the Allow header — clients
                        // fall back to POST instead of retrying a 404 forever.
                        response.StatusCode = 405;
                        response.AddHeader("Allow", "POST");
                        response.Close();
                    }
                    else
                    {
                        response.StatusCode = 404;
                        response.Close();
                    }
                }
                else if (request.HttpMethod == "POST"
                         && (routePath == "" || routePath == "/mcp"))
                {
                    if (!HasValidAuthToken(request))
                    {
                        await WriteJsonResponseAsync(response, HttpStatusCode.Unauthorized,
                            new { error = "Missing or invalid X-Dalrenor-Mcp-Token." });
                        return;
                    }

                    string requestBody;
                    try
                    {
                        // ContentLength64 is -1 when the client sends no length, so this early
                        // check passes such bodies and only the streaming cap in
                        // ReadRequestBodyAsync applies. The header counts bytes while the cap
                        // counts characters, so this rejects only bodies that are plainly too
                        // large.
                        if (request.ContentLength64 > MaxRequestBodyChars)
                        {
                            throw new InvalidDataException("MCP request body is too large.");
                        }
                        requestBody = await ReadRequestBodyAsync(request.InputStream);
                    }
                    catch (InvalidDataException e)
                    {
                        await WriteJsonResponseAsync(response, HttpStatusCode.RequestEntityTooLarge,
                            new { error = e.Message });
                        return;
                    }

                    JsonRpcRequest? rpcRequest = null;
                    try
                    {
                        rpcRequest = JsonSerializer.Deserialize<JsonRpcRequest>(requestBody);
                    }
                    catch (JsonException)
                    {
                        await WriteJsonResponseAsync(response, HttpStatusCode.BadRequest, new JsonRpcResponse
                        {
                            Error = new JsonRpcError { Code = -32700, Message = "Parse error" }
                        });
                        return;
                    }

                    if (rpcRequest is null)
                    {
                        await WriteJsonResponseAsync(response, HttpStatusCode.BadRequest, new JsonRpcResponse
                        {
                            Error = new JsonRpcError { Code = -32600, Message = "Invalid Request" }
                        });
                        return;
                    }

                    // A tool call is admitted before the lock, so a consent dialog does not hold up other
                    // requests. Dispatch re-checks the admission once the call holds the lock.
                    ExternalAdmission? admission = null;
                    // Only a tools/call whose name is a JSON string is admitted here. Any other
                    // shape reaches dispatch with a null admission and is rejected there.
                    if (rpcRequest.Method == "tools/call"
                        && rpcRequest.Params?["name"] is JsonValue nameNode
                        && nameNode.TryGetValue<string>(out string? name))
                    {
                        var arguments = rpcRequest.Params?["arguments"] as JsonObject;
                        // The stop token lets a consent wait end when the server stops, instead of
                        // holding the request open.
                        admission = await AdmitExternalCallAsync(name, arguments, StopToken());
                    }

                    // Everything from here to the release runs one request at a time. Admission
                    // above and logging below stay outside the lock.
                    await _requestGate.WaitAsync();
                    JsonRpcResponse? rpcResponse;
                    try
                    {
                        rpcResponse = ProcessJsonRpcRequest(rpcRequest, admission);
                    }
                    finally
                    {
                        _requestGate.Release();
                    }

                    // Logging happens after the lock is released, so a slow record does not hold
                    // up the next request.
                    RecordActivity(rpcRequest, rpcResponse, admission);

                    // JSON-RPC notifications carry no id and must not be answered
                    if (rpcResponse is null)
                    {
                        response.StatusCode = 204;
                        response.Close();
                        return;
                    }

                    await WriteJsonResponseAsync(response, HttpStatusCode.OK, rpcResponse);
                }
                else
                {
                    response.StatusCode = 404;
                    response.Close();
                }
            }
            catch (Exception e)
            {
                try
                {
                    response.StatusCode = 500;
                    // Failures outside the JSON-RPC handling answer with a plain-text body. If the
                    // headers were already sent, the inner catch drops the error.
                    using var writer = new StreamWriter(response.OutputStream, Encoding.UTF8);
                    await writer.WriteAsync(e.Message);
                }
                catch { }
            }
        }

        private static async Task<string> ReadRequestBodyAsync(Stream stream)
        {
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var body = new StringBuilder();
            var buffer = new char[16 * 1024];
            int read;
            while ((read = await reader.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                // The cap is checked before the append, so the builder never holds more than
                // MaxRequestBodyChars. With 16 KiB reads, a body goes at most one buffer past the
                // cap before it is refused.
                if (body.Length + read > MaxRequestBodyChars)
                {
                    throw new InvalidDataException("MCP request body is too large.");
                }
                body.Append(buffer, 0, read);
            }
            return body.ToString();
        }

        private static bool IsLoopbackHost(string host)
        {
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
            // Brackets are stripped so an IPv6 literal such as "[::1]" parses. Any other name,
            // including a host name that resolves to loopback, is rejected.
            return System.Net.IPAddress.TryParse(host.Trim('[', ']'), out var address)
                && System.Net.IPAddress.IsLoopback(address);
        }

        private static bool IsLoopbackOrigin(string origin)
        {
            if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)) return false;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
            // An origin carrying user info is never accepted as loopback.
            if (!string.IsNullOrEmpty(uri.UserInfo)) return false;
            return uri.IsLoopback;
        }

        private bool HasValidAuthToken(HttpListenerRequest request)
        {
            // A custom header cannot be sent cross-site without a preflight; it is compared in constant time.
            var actual = request.Headers["X-Dalrenor-Mcp-Token"] ?? string.Empty;
            var expectedBytes = Encoding.UTF8.GetBytes(AuthToken);
            var actualBytes = Encoding.UTF8.GetBytes(actual);
            // A token of a different length is rejected without the comparison. FixedTimeEquals
            // only takes constant time over spans of equal length.
            return actualBytes.Length == expectedBytes.Length
                && CryptographicOperations.FixedTimeEquals(actualBytes, expectedBytes);
        }

        private static string McpInstructions()
        {
            var (files, examples) = SkillLibrary.Index();
            return AgentInstructions.Mcp(files, examples);
        }

        /// <summary>A runtime refusal, returned as an ordinary tool result rather than a JSON-RPC error so
        /// the client passes it to the model as something it can tell the user.</summary>
        private static ExternalAdmission Refused(string reason) => new(false, null, reason);

        private static string ReadOnlyRefusal(string toolName) =>
            $"Not run: Dalrenor's external agent access is set to {McpExternalAccessPolicy.Label(McpExternalAccess.ReadOnly)}, " +
            $"and {toolName} changes the project or works outside it. The user can change this in Dalrenor under Settings → MCP.";

        /// <summary>True when admitting this call will show the user a dialog, which shapes the ask-mode wait.</summary>
        private static bool NeedsConsent(string toolName, JsonObject? arguments)
        {
            // Project tools never open a dialog, so they count as needing no consent.
            if (AgentToolGate.ProjectTools.Contains(toolName)) return false;
            try
            {
                return AgentToolGate.ConsentFor(toolName, arguments?.ToJsonString()) is not null;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException)
            {
                // Arguments the gate cannot read are treated as needing consent. That makes the
                // recheck refuse rather than run them unasked.
                return true;
            }
        }

        /// <summary>
        /// Re-checks the user's mode once the call holds the lock, because the mode may have changed while
        /// it waited. An approval only covers the project session and timeline it was given on.
        /// </summary>
        private ExternalAdmission RecheckAtDispatch(string toolName, JsonObject? arguments, ExternalAdmission admission)
        {
            // An unknown tool is resolved by ProcessJsonRpcRequest, which may name the client's own tool
            // instead of one of ours.
            if (!admission.Allowed || !ToolExecutor.ImplementedTools.Contains(toolName)) return admission;

            McpExternalAccess mode = CurrentAccessMode();
            if (mode == McpExternalAccess.ReadOnly && !McpExternalAccessPolicy.IsReadOnlyTool(toolName))
                return Refused(ReadOnlyRefusal(toolName));

            // This covers a call admitted under trusted or read-only without a dialog, where the
            // user has since switched to ask mode. It is refused so it cannot run without being
            // asked.
            if (mode == McpExternalAccess.Ask && !admission.Consented && NeedsConsent(toolName, arguments))
                return Refused(
                    $"Not run: Dalrenor's external agent access changed to {McpExternalAccessPolicy.Label(McpExternalAccess.Ask)} " +
                    $"while this call was waiting, so the user has not been asked about {toolName}. Call it again.");

            if (admission.Consented)
            {
                var current = ProjectHub.ActiveSession;
                // The session is compared by reference, so even a reopened copy of the same
                // project counts as a change. A null session on both sides still has to match the
                // timeline too.
                if (!ReferenceEquals(current, admission.AskedOn)
                    || current?.ProjectFile.ActiveTimelineId != admission.AskedOnTimeline)
                    return Refused(
                        "Not run: the open project or timeline changed in Dalrenor while the user was being asked about " +
                        $"{toolName}, so that approval does not cover it. Call it again to ask.");
            }

            return admission;
        }

        /// <summary>The server's shutdown token, so a request waiting on consent stops then.</summary>
        private CancellationToken StopToken()
        {
            // Reading Token after Stop has disposed the source throws. An already-cancelled token
            // is returned instead, so a late consent wait ends at once.
            try { return _cts?.Token ?? new CancellationToken(true); }
            catch (ObjectDisposedException) { return new CancellationToken(true); }
        }

        private McpExternalAccess CurrentAccessMode()
        {
            // If the preference cannot be read, the server falls back to ask, the mode that still
            // requires the user's consent.
            try { return AccessMode(); }
            catch { return McpExternalAccess.Ask; }
        }

        /// <summary>
        /// Decides whether an external call may run before it reaches the executor. A client can name
        /// any tool, so the agent's own gate stands between it and a project.
        /// </summary>
        private async Task<ExternalAdmission> AdmitExternalCallAsync(string toolName, JsonObject? arguments, CancellationToken cancellationToken)
        {
            // Resolved before the access rules, so an unknown name is rejected by ProcessJsonRpcRequest
            // as an unknown tool rather than as a refusal about what its arguments mean.
            if (!ToolExecutor.ImplementedTools.Contains(toolName))
                return new ExternalAdmission(true, arguments, null);

            // Trusted and ReadOnly return inside the switch. Ask, and any other value, falls
            // through to the dialog path below.
            switch (CurrentAccessMode())
            {
                case McpExternalAccess.Trusted:
                    return new ExternalAdmission(true, arguments, null);
                case McpExternalAccess.ReadOnly:
                    return McpExternalAccessPolicy.IsReadOnlyTool(toolName)
                        ? new ExternalAdmission(true, arguments, null)
                        : Refused(ReadOnlyRefusal(toolName));
            }

            // Project tools need no dialog in ask mode.
            if (AgentToolGate.ProjectTools.Contains(toolName))
                return new ExternalAdmission(true, arguments, null);

            // This is computed before the dialog, so it records whether the user was actually
            // asked. RecheckAtDispatch relies on it to tell a real consent from a call that needed
            // none.
            bool consented = NeedsConsent(toolName, arguments);
            // The dialog belongs to one project and timeline; RecheckAtDispatch declines to act for anyone else.
            var askedSession = ProjectHub.ActiveSession;
            var askedTimeline = askedSession?.ProjectFile.ActiveTimelineId;
            try
            {
                var gate = new AgentToolGate(ToolExecutor.ImplementedTools, ExternalConsent);
                var admission = await gate.AdmitAsync(toolName, arguments?.ToJsonString(), null, cancellationToken)
                                          .ConfigureAwait(false);
                if (!admission.Allowed)
                    return new ExternalAdmission(false, null,
                        admission.Refusal ?? $"Not run: {toolName} was not allowed in Dalrenor.");

                // The gate's InputJson replaces the client's arguments, so dispatch runs exactly
                // what the user approved. JSON that is not an object becomes an empty object.
                return new ExternalAdmission(true, JsonNode.Parse(admission.InputJson) as JsonObject ?? new JsonObject(), null,
                    Consented: consented, AskedOn: askedSession, AskedOnTimeline: askedTimeline);
            }
            catch (OperationCanceledException)
            {
                return new ExternalAdmission(false, null,
                    $"Not run: Dalrenor stopped its MCP server before the user answered about {toolName}.");
            }
        }

        /// <summary>
        /// Records the outcome of a request. Refusals, whether from admission or from a handler, are told
        /// apart by their "Not run:" prefix.
        /// </summary>
        private static void RecordActivity(JsonRpcRequest request, JsonRpcResponse? response, ExternalAdmission? admission)
        {
            // JSON-RPC notifications carry no id (notifications/initialized, notifications/cancelled) and
            // produce no response, so they are not recorded.
            if (request.Id is null && request.Method.StartsWith("notifications/", StringComparison.Ordinal))
                return;

            string? tool = request.Method == "tools/call"
                && request.Params?["name"] is JsonValue nameNode
                && nameNode.TryGetValue<string>(out string? name) ? name : null;

            // Handler refusals are told apart by their "Not run:" text. "refused" is tested first,
            // so a refusal carried as an IsError result is not counted as "error".
            bool refusedByHandler = response?.Result is ToolCallResult refusal && refusal.IsError
                && (refusal.Content.FirstOrDefault()?.Text?.StartsWith("Not run:", StringComparison.Ordinal) ?? false);
            string outcome = (admission is not null && !admission.Allowed) || refusedByHandler
                ? "refused"
                : response?.Error is not null || (response?.Result is ToolCallResult r && r.IsError)
                    ? "error"
                    : "ok";

            McpActivity.Record(request.Method, tool, outcome);
        }

        private JsonRpcResponse? ProcessJsonRpcRequest(JsonRpcRequest request, ExternalAdmission? admission = null)
        {
            // JSON-RPC notifications carry no id and must not be answered. MCP sends
            // "notifications/initialized" once the handshake completes; responding to it would make a
            // strict client (the official SDK) treat the connection as broken.
            if (request.Id is null && request.Method.StartsWith("notifications/"))
            {
                return null;
            }

            var response = new JsonRpcResponse { Id = request.Id };

            try
            {
                switch (request.Method)
                {
                    // The protocol version is fixed, whatever version the client proposes in its
                    // initialize request.
                    case "initialize":
                        // MCP clients identify themselves here; announce it to the sidebar.
                        if (request.Params?["clientInfo"]?["name"] is JsonValue c && c.TryGetValue<string>(out string? clientName))
                            McpActivity.RecordClient(clientName);

                        // MCP clients never see Dalrenor's system prompt, so the instructions carry the
                        // same guidance the embedded agent reads.
                        response.Result = new
                        {
                            protocolVersion = "2024-11-05",
                            capabilities = new
                            {
                                resources = new { subscribe = false, listChanged = false },
                                tools = new { listChanged = false }
                            },
                            serverInfo = new { name = "dalrenor", version = "1.0.0" },
                            instructions = McpInstructions()
                        };
                        break;

                    case "tools/list":
                        // Only tools Dalrenor can actually run — the model must never plan with a
                        // tool we would just refuse — and not the ones the user's external-access
                        // mode forbids, so a client is never offered tools it cannot get through.
                        // The other modes continue to expose the complete capability surface.
                        bool readOnly = CurrentAccessMode() == McpExternalAccess.ReadOnly;
                        // The list is built from the mode at the time it is asked for. A later
                        // mode change is still enforced on each call, since listChanged is not
                        // offered.
                        response.Result = new
                        {
                            tools = McpToolRegistry.Tools
                                .Where(t => ToolExecutor.ImplementedTools.Contains(t.Name))
                                .Where(t => !readOnly || McpExternalAccessPolicy.IsReadOnlyTool(t.Name))
                                .ToList()
                        };
                        break;

                    case "tools/call":
                        if (request.Params is null)
                        {
                            response.Error = new JsonRpcError { Code = -32602, Message = "Invalid params" };
                            break;
                        }

                        var nameNode = request.Params["name"];
                        if (nameNode is null)
                        {
                            response.Error = new JsonRpcError { Code = -32602, Message = "Missing tool name" };
                            break;
                        }

                        // A non-string name throws here and the catch below reports it as -32603,
                        // not -32602.
                        string toolName = nameNode.GetValue<string>();
                        var arguments = request.Params["arguments"] as JsonObject;

                        // The call was admitted before the lock; re-check now that it holds it.
                        if (admission is not null)
                        {
                            // The admitted arguments are preferred because they may be the gate's
                            // rewritten form. The client's raw arguments are used only when
                            // admission carried none.
                            admission = RecheckAtDispatch(toolName, admission.Arguments ?? arguments, admission);
                        }

                        if (admission is not null && !admission.Allowed)
                        {
                            response.Result = new ToolCallResult
                            {
                                IsError = true,
                                Content = new List<TextContent>
                                {
                                    new TextContent { Type = "text", Text = admission.Refusal! }
                                }
                            };
                            break;
                        }

                        // A null admission happens only when the name was not a string; a string
                        // name always gets an admission. The raw arguments then go straight to the
                        // executor.
                        response.Result = ToolExecutor.Execute(toolName, admission?.Arguments ?? arguments);
                        break;

                    case "resources/list":
                        response.Result = new ResourceListResult { Resources = ListResources() };
                        break;

                    case "resources/read":
                        if (request.Params is null)
                        {
                            response.Error = new JsonRpcError { Code = -32602, Message = "Invalid params" };
                            break;
                        }

                        if (request.Params["uri"] is not JsonValue uriNode
                            || !uriNode.TryGetValue<string>(out string? uri)
                            || string.IsNullOrWhiteSpace(uri))
                        {
                            response.Error = new JsonRpcError { Code = -32602, Message = "Missing resource URI" };
                            break;
                        }

                        response.Result = ReadResource(uri!);
                        break;

                    default:
                        response.Error = new JsonRpcError
                        {
                            Code = -32601,
                            Message = $"Method '{request.Method}' not found"
                        };
                        break;
                }
            }
            catch (Exception e)
            {
                response.Error = new JsonRpcError { Code = -32603, Message = $"Internal error: {e.Message}" };
            }

            return response;
        }

        // ---------- resources/list, resources/read ----------
        // An MCP client lists resources before it can read them, and the spec gives the two operations
        // different shapes it relies on: `resources` here, `contents` on read.

        /// <summary>
        /// Everything Dalrenor serves. Each resource is served under a dalrenor:// URI, and the same read also
        /// answers under palmier:// for clients already saved against the earlier endpoint.
        /// </summary>
        private static readonly (string Path, string Name, string Description)[] ResourceCatalog =
        {
            ("models/video", "Video Models", "Available AI video generation models and their capabilities: the list_models answer for type video"),
            ("models/image", "Image Models", "Available AI image generation models and their capabilities: the list_models answer for type image"),
            ("effects", "Effects", "Every effect type with its params' ranges and defaults, and whether apply_effect or apply_color sets it"),
            ("fonts", "Fonts", "Font family names installed on this computer, for fontName"),
        };

        private static List<Mcp.Resource> ListResources()
        {
            var resources = ResourceCatalog.Select(r => new Mcp.Resource
            {
                Name = r.Name,
                Uri = ResourceScheme + r.Path,
                Description = r.Description,
                MimeType = "application/json"
            }).ToList();

            // Same resources under the old server name, for clients already configured against it.
            resources.AddRange(ResourceCatalog.Select(r => new Mcp.Resource
            {
                Name = r.Name + " (legacy alias)",
                Uri = LegacyResourceScheme + r.Path,
                Description = "Alias of dalrenor://" + r.Path,
                MimeType = "application/json"
            }));

            return resources;
        }

        // The same catalog, served under the product's current scheme and, for clients already saved against
        // the old one, under its legacy alias.
        private const string ResourceScheme = "dalrenor://";
        private const string LegacyResourceScheme = "palmier://";

        private ResourceReadResult ReadResource(string uri)
        {
            string? location = uri.StartsWith(ResourceScheme, StringComparison.Ordinal)
                ? uri[ResourceScheme.Length..]
                : uri.StartsWith(LegacyResourceScheme, StringComparison.Ordinal)
                    ? uri[LegacyResourceScheme.Length..]
                    : null;

            JsonNode? payload = location switch
            {
                "models/video" => ModelsResource("video"),
                "models/image" => ModelsResource("image"),
                "effects" => EffectsResource(),
                "fonts" => FontsResource(),
                _ => null
            };

            // An unknown URI still gets a successful read whose text names the URI, not a JSON-RPC
            // error.
            var content = payload is not null
                ? new ResourceContent { Uri = uri, MimeType = "application/json", Text = payload.ToJsonString() }
                : new ResourceContent { Uri = uri, MimeType = "text/plain", Text = $"Unknown resource: {uri}" };

            return new ResourceReadResult { Contents = new List<ResourceContent> { content } };
        }

        /// <summary>One kind of model, as <c>list_models</c> describes it.</summary>
        private JsonNode ModelsResource(string type)
        {
            // The catalog read runs on a worker so a slow catalog cannot hold the request past
            // ModelResourceTimeout.
            var read = System.Threading.Tasks.Task.Run(
                () => ToolExecutor.Execute("list_models", new JsonObject { ["type"] = type }));
            // On timeout the worker keeps running in the background. Only this answer gives up on
            // it.
            if (!read.Wait(ModelResourceTimeout))
            {
                // For example, 10 seconds shows as "10" and 2.5 as "2.5", the same in every
                // culture.
                string timeout = ModelResourceTimeout.TotalSeconds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                return new JsonObject
                {
                    ["loaded"] = false,
                    ["models"] = new JsonArray(),
                    ["note"] = "The model catalog did not answer within " + timeout +
                               " s. Call list_models to wait for it."
                };
            }
            var result = read.Result;

            // When the catalog cannot give a JSON answer the caller gets the same shape list_models
            // gives, carrying its message, and can ask again for the up-to-date list.
            string text = result.Content.FirstOrDefault()?.Text ?? "";
            if (!result.IsError)
            {
                try
                {
                    if (JsonNode.Parse(text) is JsonObject payload) return payload;
                }
                catch (JsonException)
                {
                    // Not JSON — fall through to the shape below, which carries the message.
                }
            }
            // Both an error result and text that is not a JSON object land here, so a reader
            // always gets loaded, models and note.
            return new JsonObject { ["loaded"] = false, ["models"] = new JsonArray(), ["note"] = text };
        }

        /// <summary>
        /// The effect catalogue, built from the effect registry's descriptors: the canonical order first,
        /// then any other registered type in ordinal order. Each row lists its <c>id</c>, display name,
        /// category, params, and the <c>tool</c> that sets it — <c>apply_color</c> for <c>color.</c> types,
        /// <c>apply_effect</c> for the rest.
        /// </summary>
        private static JsonNode EffectsResource()
        {
            // For example, with a canonical order of [b, a] and registered types {a, b, d, c}, the
            // order is b, a, c, d. A canonical type with no descriptor is skipped below.
            var types = EffectRegistry.CanonicalOrder
                .Concat(EffectRegistry.Descriptors.Keys.Except(EffectRegistry.CanonicalOrder).Order(StringComparer.Ordinal));

            var effects = new JsonArray();
            foreach (var type in types)
            {
                var descriptor = EffectRegistry.GetDescriptor(type);
                if (descriptor is null) continue;

                var parameters = new JsonArray();
                foreach (var param in descriptor.Params)
                {
                    parameters.Add(new JsonObject
                    {
                        ["key"] = param.Key,
                        ["min"] = param.Min,
                        ["max"] = param.Max,
                        ["default"] = param.DefaultValue
                    });
                }

                effects.Add(new JsonObject
                {
                    ["id"] = type,
                    ["name"] = EffectRegistry.GetDisplayName(type),
                    ["category"] = EffectRegistry.GetCategory(type),
                    ["tool"] = type.StartsWith("color.", StringComparison.Ordinal) ? "apply_color" : "apply_effect",
                    ["params"] = parameters
                });
            }

            return new JsonObject
            {
                ["effects"] = effects,
                ["note"] = "apply_effect takes the apply_effect rows: {type: id, params: {key: value}}. " +
                           "Rows whose tool is apply_color are set through apply_color's named controls, " +
                           "not by id."
            };
        }

        /// <summary>
        /// The font family names installed on this computer, which a client can pass back as fontName.
        /// </summary>
        private static JsonNode FontsResource()
        {
            var names = new JsonArray();
            foreach (var name in Dalrenor.Media.Text.SystemFontCatalog.FamilyNames())
                names.Add(name);
            return new JsonObject
            {
                ["fonts"] = names,
                ["note"] = "Pass a family name as fontName to add_texts, update_text, add_captions " +
                           "or save_text_style."
            };
        }

        private static async Task WriteJsonResponseAsync(HttpListenerResponse response, HttpStatusCode statusCode, object data)
        {
            response.ContentType = "application/json";
            response.StatusCode = (int)statusCode;
            // Null properties are left out, so a response carries only one of result or error, and
            // an id only when the request had one.
            byte[] buffer = JsonSerializer.SerializeToUtf8Bytes(data, new JsonSerializerOptions
            {
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            });
            response.ContentLength64 = buffer.Length;
            await response.OutputStream.WriteAsync(buffer);
            response.Close();
        }

        /// <summary>
        /// Consented, AskedOn and AskedOnTimeline are set only after a dialog in ask mode.
        /// RecheckAtDispatch holds a consented call to that session and timeline.
        /// </summary>
        private sealed record ExternalAdmission(
            bool Allowed,
            JsonObject? Arguments,
            string? Refusal,
            bool Consented = false,
            ProjectSession? AskedOn = null,
            string? AskedOnTimeline = null);
    }
}
