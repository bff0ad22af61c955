/*
 * STAND-IN: the Ollama-compatible AI model server that the launcher's AI page talks to. There is
 * no model here: each reply is computed from the messages it was sent (what the user asked, and
 * how much text came with it) and streamed back in pieces, in the shapes the launcher's
 * OllamaCompatibleProvider reads (/api/version, /api/tags, /api/chat plain and NDJSON-streamed).
 * Start it with `dotnet run --project stubs/AiServer` (http://127.0.0.1:11435, or --urls).
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TaltaTia.AiServer;

public static class AiStandIn
{
    public const string Model = "taltatia:4b";

    public static async Task Main(string[] args)
    {
        var app = Build(args);
        if (!args.Contains("--urls")) app.Urls.Add("http://127.0.0.1:11435");
        await app.RunAsync();
    }

    /// <summary>Builds the server; the caller picks its address and starts it.</summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        app.MapGet("/api/version", () => Results.Json(new { version = "0.0.0-standin" }));
        app.MapGet("/api/tags", () => Results.Json(new
        {
            models = new[] { new { name = Model, model = Model, size = 0L, details = new { family = "stand-in", parameter_size = "0B" } } },
        }));
        app.MapPost("/api/chat", ChatAsync);
        return app;
    }

    static async Task ChatAsync(HttpContext http)
    {
        JsonObject? body;
        try { body = await JsonNode.ParseAsync(http.Request.Body) as JsonObject; }
        catch (JsonException) { body = null; }
        var messages = body?["messages"] as JsonArray;
        if (body is null || messages is null || messages.Count == 0)
        {
            http.Response.StatusCode = 400;
            await http.Response.WriteAsJsonAsync(new { error = "messages are required" });
            return;
        }
        string model = body["model"]?.GetValue<string>() ?? Model;
        if (model != Model)
        {
            http.Response.StatusCode = 404;
            await http.Response.WriteAsJsonAsync(new { error = $"model '{model}' not found" });
            return;
        }

        string reply = Answer(messages);
        int promptChars = messages.Sum(m => m?["content"]?.GetValue<string>().Length ?? 0);
        if (body["stream"]?.GetValue<bool>() == false)
        {
            await http.Response.WriteAsJsonAsync(new
            {
                model,
                message = new { role = "assistant", content = reply },
                done = true,
                done_reason = "stop",
                prompt_eval_count = promptChars / 4,
                eval_count = reply.Length / 4,
            });
            return;
        }

        http.Response.ContentType = "application/x-ndjson";
        foreach (var piece in Pieces(reply))
        {
            await WriteLineAsync(http, new { model, message = new { role = "assistant", content = piece }, done = false });
            await Task.Delay(15, http.RequestAborted);
        }
        await WriteLineAsync(http, new { model, message = new { role = "assistant", content = "" }, done = true, done_reason = "stop" });
    }

    static async Task WriteLineAsync(HttpContext http, object line)
    {
        await http.Response.WriteAsync(JsonSerializer.Serialize(line) + "\n", http.RequestAborted);
        await http.Response.Body.FlushAsync(http.RequestAborted);
    }

    /// <summary>Says what the last user turn asked and how much text the conversation carried.</summary>
    static string Answer(JsonArray messages)
    {
        var turns = messages.OfType<JsonObject>()
            .Select(m => (Role: m["role"]?.GetValue<string>() ?? "", Text: m["content"]?.GetValue<string>() ?? ""))
            .ToList();
        var question = turns.LastOrDefault(t => t.Role == "user").Text ?? "";
        var firstLine = question.Split('\n', 2)[0].Trim();
        if (firstLine.Length > 120) firstLine = firstLine[..120] + "…";
        int userChars = turns.Where(t => t.Role == "user").Sum(t => t.Text.Length);
        return $"You asked: \"{firstLine}\". This stand-in has no model, so it can only say what it received: "
            + $"{turns.Count} message(s), {question.Length} character(s) in your last one and {userChars} across all of yours.";
    }

    /// <summary>Word-sized pieces, each keeping its trailing space, that join back into the reply.</summary>
    static IEnumerable<string> Pieces(string text)
    {
        int start = 0;
        for (int i = 0; i < text.Length; i++)
            if (text[i] == ' ') { yield return text[start..(i + 1)]; start = i + 1; }
        if (start < text.Length) yield return text[start..];
    }
}
