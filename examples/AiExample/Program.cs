/*
 * The AI library's calls the app doesn't make: ListModelsAsync, ChatAsync (one whole reply) and
 * AiPermissionGate, asking on the console.
 * Run: dotnet run --project stubs/AiServer, then dotnet run --project examples/AiExample [endpoint]
 */
using TaltaTia.AI;

var endpoint = args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("TALTATIA_AI_URL") ?? "http://127.0.0.1:11435";
var ai = new OllamaCompatibleProvider(new HttpClient(), new AiProviderOptions { Endpoint = new Uri(endpoint) });

foreach (var model in await ai.ListModelsAsync())
    Console.WriteLine("model: " + model.Name);
var reply = await ai.ChatAsync(new AiChatRequest([new ChatMessage(ChatRole.User, "Name three co-op games.")]));
Console.WriteLine($"{reply.Model}: {reply.Text}");

var gate = new AiPermissionGate(new ConsolePrompt());
Console.WriteLine("read the page: " + await gate.RequestAsync(AiCapability.ReadCurrentPage, "to summarise it"));
Console.WriteLine("run a command: " + await gate.RequestAsync(AiCapability.RunCommands, "to fix a game")); // refused without asking

sealed class ConsolePrompt : IAiPermissionPrompt
{
    public Task<PermissionDecision> AskAsync(AiCapability capability, string reason, CancellationToken ct)
    {
        Console.Write($"Allow TaltaTia AI to {capability} ({reason})? [y/N] ");
        return Task.FromResult(Console.ReadLine()?.Trim() is "y" or "Y" ? PermissionDecision.AllowOnce : PermissionDecision.Deny);
    }
}
