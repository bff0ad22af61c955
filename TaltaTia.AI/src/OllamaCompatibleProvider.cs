/*
 * Sends the assistant's requests to a server that speaks the Ollama HTTP API, and turns its JSON
 * replies into the provider records. Each call builds its URL from the configured endpoint. Each
 * call also runs under a token linked to the caller's, with a timeout added. The health check
 * turns failures into a health state. Model listing and plain chat go through SendJsonAsync, which
 * turns transport, timeout, HTTP and parse failures into AiProviderException. Streaming chat posts
 * the same body with stream set to true, then reads the reply one JSON line at a time and yields
 * each new piece of text.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TaltaTia.AI;

/// <summary>
/// Talks to anything that speaks the Ollama HTTP API — real Ollama, the TaltaTia AI runner, or a
/// hosted endpoint that implements the same routes. The base URL is a setting, never a constant.
/// </summary>
public sealed class OllamaCompatibleProvider : IAiProvider
{
    private readonly HttpClient _http;
    private readonly AiProviderOptions _options;

    // Share one set of options rather than building one per call.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public OllamaCompatibleProvider(HttpClient http, AiProviderOptions options)
    {
        options.Validate();
        _http = http;
        _options = options;
        Info = new AiProviderInfo("TaltatiaLLM", "ollama-compatible", options.Endpoint, options.Model,
            options.Endpoint.IsLoopback);
    }

    public AiProviderInfo Info { get; }

    private Uri Url(string path) => new(_options.Endpoint, path);

    public async Task<AiHealth> CheckHealthAsync(CancellationToken ct = default)
    {
        // The linked source ends at whichever comes first, the caller's cancellation or
        // HealthTimeout, so the two can be told apart in the catch filters below.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(_options.HealthTimeout);

        try
        {
            using var resp = await _http.GetAsync(Url("/api/version"), cts.Token);
            // A server that answers with a non-success status is reachable, so this reports Error
            // rather than Unreachable.
            if (!resp.IsSuccessStatusCode)
                return new AiHealth(AiHealthState.Error, _options.Endpoint.ToString(), null,
                    $"HTTP {(int)resp.StatusCode}");

            var node = await resp.Content.ReadFromJsonAsync<JsonObject>(Json, cts.Token);
            // A reply without a version field still counts as Healthy, with a null version.
            var version = node?["version"]?.GetValue<string>();
            return new AiHealth(AiHealthState.Healthy, _options.Endpoint.ToString(), version, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the health timeout gets here; if the caller's own token was cancelled, the
            // filter is false and the exception goes up to the caller.
            return new AiHealth(AiHealthState.Unreachable, _options.Endpoint.ToString(), null, "Timed out");
        }
        catch (HttpRequestException e)
        {
            return new AiHealth(AiHealthState.Unreachable, _options.Endpoint.ToString(), null, e.Message);
        }
        catch (JsonException e)
        {
            return new AiHealth(AiHealthState.Error, _options.Endpoint.ToString(), null,
                "Unexpected reply: " + e.Message);
        }
    }

    public async Task<IReadOnlyList<AiModelInfo>> ListModelsAsync(CancellationToken ct = default)
    {
        var node = await SendJsonAsync(HttpMethod.Get, "/api/tags", body: null, ct);

        var list = new List<AiModelInfo>();
        // A reply without a models array yields an empty list rather than an error.
        foreach (var m in node["models"]?.AsArray() ?? [])
        {
            if (m is null) continue;
            // The name falls back from name to model to "?". A size that is missing or not a whole
            // number becomes null.
            list.Add(new AiModelInfo(
                Name: m["name"]?.GetValue<string>() ?? m["model"]?.GetValue<string>() ?? "?",
                Family: m["details"]?["family"]?.GetValue<string>(),
                ParameterSize: m["details"]?["parameter_size"]?.GetValue<string>(),
                SizeBytes: m["size"] is JsonValue v && v.TryGetValue<long>(out long sz) ? sz : null));
        }
        return list;
    }

    public async Task<AiChatResult> ChatAsync(AiChatRequest request, CancellationToken ct = default)
    {
        var node = await SendJsonAsync(HttpMethod.Post, "/api/chat", BuildChatBody(request, stream: false), ct);

        // A missing model field falls back to the requested or default model, and missing token
        // counts stay null.
        return new AiChatResult(
            Model: node["model"]?.GetValue<string>() ?? ModelFor(request),
            Text: node["message"]?["content"]?.GetValue<string>() ?? "",
            FinishReason: node["done_reason"]?.GetValue<string>(),
            PromptTokens: TryInt(node["prompt_eval_count"]),
            CompletionTokens: TryInt(node["eval_count"]));
    }

    /// <summary>
    /// A null, empty or whitespace model on the request, such as "  ", selects the configured
    /// default model.
    /// </summary>
    private string ModelFor(AiChatRequest r) =>
        string.IsNullOrWhiteSpace(r.Model) ? _options.Model : r.Model!;

    private JsonObject BuildChatBody(AiChatRequest r, bool stream)
    {
        var messages = new JsonArray();
        // The enum name is lowercased to form the wire role, so ChatRole.Assistant is sent as
        // "assistant".
        foreach (var m in r.Messages)
            messages.Add(new JsonObject { ["role"] = m.Role.ToString().ToLowerInvariant(), ["content"] = m.Content });

        // The options object is always sent, even when empty; with Temperature 0.2 and no
        // MaxTokens it holds only temperature (plus num_ctx if a context window is configured).
        var options = new JsonObject();
        if (r.Temperature is { } t)  options["temperature"] = t;
        if (r.MaxTokens   is { } mt) options["num_predict"] = mt;
        if (_options.ContextWindow is { } ctx) options["num_ctx"] = ctx;

        return new JsonObject
        {
            ["model"]    = ModelFor(r),
            ["messages"] = messages,
            ["stream"]   = stream,
            ["options"]  = options,
        };
    }

    private static StringContent JsonContent(JsonNode body)
        => new(body.ToJsonString(), Encoding.UTF8, "application/json");

    /// <summary>
    /// Steps run in order: check status, parse the body, then check for an error field. A body that
    /// is valid JSON but carries an error still fails.
    /// </summary>
    private async Task<JsonObject> SendJsonAsync(HttpMethod method, string path, JsonNode? body,
        CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(_options.RequestTimeout);

        using var msg = new HttpRequestMessage(method, Url(path));
        // GET calls pass a null body, so no content or content type is attached.
        if (body is not null) msg.Content = JsonContent(body);

        try
        {
            using var resp = await _http.SendAsync(msg, cts.Token);
            if (!resp.IsSuccessStatusCode)
                throw new AiProviderException(await ErrorTextAsync(resp, cts.Token));

            var node = await resp.Content.ReadFromJsonAsync<JsonObject>(Json, cts.Token)
                       ?? throw new AiProviderException("The AI server sent an empty reply.");

            // Ollama reports model-side errors inside a 200 body.
            if (node["error"] is { } err)
                throw new AiProviderException("TaltaTia AI error: " + err);

            return node;
        }
        catch (HttpRequestException e)
        {
            // Connection failures are wrapped together with the endpoint, so the message shows
            // which address was tried.
            throw new AiProviderException($"TaltaTia AI isn't reachable at {_options.Endpoint}: {e.Message}", e);
        }
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
        {
            // As in the health check, only the request timeout is wrapped here; cancellation by
            // the caller passes through unchanged.
            throw new AiProviderException("TaltaTia AI took too long to answer.", e);
        }
        catch (JsonException e)
        {
            throw new AiProviderException("The AI server sent a reply TaltaTia couldn't read.", e);
        }
    }

    /// <summary>
    /// Example: status 404 with {"error":"model not found"} gives "TaltaTia AI error (HTTP 404):
    /// model not found". An empty body gives "TaltaTia AI error (HTTP 500)", because TrimEnd strips
    /// the trailing colon and space.
    /// </summary>
    private static async Task<string> ErrorTextAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        // Ollama wraps every failure as {"error":"..."}.
        string body = "";
        // If the body can't be read, it stays empty and the message carries only the status code.
        try { body = await resp.Content.ReadAsStringAsync(ct); } catch { }
        try
        {
            // A body that isn't JSON, or has no error field, is kept as raw text.
            if (JsonNode.Parse(body)?["error"] is { } err) body = err.ToString();
        }
        catch (JsonException) { }

        // Long bodies, such as HTML error pages, are cut to 300 characters to keep the message
        // short.
        if (body.Length > 300) body = body[..300];
        return $"TaltaTia AI error (HTTP {(int)resp.StatusCode}): {body}".TrimEnd(':', ' ');
    }

    /// <summary>
    /// A missing field, or a value that can't be read as an int, gives null instead of throwing.
    /// </summary>
    private static int? TryInt(JsonNode? n)
        => n is JsonValue v && v.TryGetValue<int>(out int i) ? i : null;

    public async IAsyncEnumerable<AiChatChunk> StreamChatAsync(AiChatRequest request,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout source lives for the whole enumeration, so RequestTimeout limits the entire
        // streamed reply, not only the wait for headers.
        timeoutCts.CancelAfter(_options.RequestTimeout);

        using var msg = new HttpRequestMessage(HttpMethod.Post, Url("/api/chat"))
        {
            Content = JsonContent(BuildChatBody(request, stream: true))
        };

        // The response is declared outside the try because C# forbids yield return inside a try
        // block that has a catch clause.
        HttpResponseMessage resp;
        try
        {
            // ResponseHeadersRead so we don't buffer the whole reply before yielding.
            resp = await WithinTimeoutAsync(_http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token), ct);
        }
        catch (HttpRequestException e)
        {
            throw new AiProviderException($"TaltaTia AI isn't reachable at {_options.Endpoint}: {e.Message}", e);
        }

        // Disposing the response here ends the connection when the caller stops enumerating early
        // or an exception is thrown.
        using (resp)
        {
            if (!resp.IsSuccessStatusCode)
                throw new AiProviderException(await ErrorTextAsync(resp, timeoutCts.Token));

            await using var stream = await WithinTimeoutAsync(resp.Content.ReadAsStreamAsync(timeoutCts.Token), ct);
            using var reader = new StreamReader(stream, Encoding.UTF8);

            bool finished = false;
            // Each line of the reply is one JSON object. Blank lines between objects are skipped.
            while (await WithinTimeoutAsync(reader.ReadLineAsync(timeoutCts.Token).AsTask(), ct) is { } line)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;

                JsonObject? node;
                try { node = JsonNode.Parse(line) as JsonObject; }
                catch (JsonException e)
                {
                    throw new AiProviderException("The AI server sent a malformed stream line.", e);
                }
                // A line that parses to something other than an object, such as null, is ignored.
                if (node is null) continue;

                if (node["error"] is { } err)
                    throw new AiProviderException("TaltaTia AI error: " + err);

                string delta = node["message"]?["content"]?.GetValue<string>() ?? "";
                bool done = node["done"]?.GetValue<bool>() ?? false;

                // The done line may still carry text. Its delta goes out with the final chunk, and
                // nothing after it is read.
                if (done)
                {
                    finished = true;
                    yield return new AiChatChunk(delta, true, node["done_reason"]?.GetValue<string>());
                    yield break;
                }

                // Ollama occasionally sends a delta with empty content mid-stream; skip it rather
                // than emitting a chunk that forces the UI to repaint for nothing.
                if (delta.Length == 0) continue;

                yield return new AiChatChunk(delta, false, null);
            }

            // A stream that ends without a done line is an error unless the caller cancelled, in
            // which case the enumeration just ends.
            if (!finished && !ct.IsCancellationRequested)
                throw new AiProviderException("The AI server closed the stream before the reply finished.");
        }
    }

    /// <summary>
    /// Awaits the send or one read of a streamed reply. As in SendJsonAsync, only the request
    /// timeout becomes AiProviderException; cancellation by the caller passes through unchanged.
    /// </summary>
    private static async Task<T> WithinTimeoutAsync<T>(Task<T> read, CancellationToken ct)
    {
        try { return await read; }
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
        {
            throw new AiProviderException("TaltaTia AI took too long to answer.", e);
        }
    }
}
