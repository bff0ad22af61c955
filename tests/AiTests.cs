using System.Net;
using System.Net.Sockets;
using System.Text;
using TaltaTia.AI;

namespace TaltaTia.Tests;

public class AiTests
{
    /// <summary>Answers every request on a loopback port with the given status and body.</summary>
    static (OllamaCompatibleProvider, HttpListener) Serve(int status, string body, TimeSpan? health = null, TimeSpan? stall = null)
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var ctx = await http.GetContextAsync();
                ctx.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body);
                await ctx.Response.OutputStream.WriteAsync(bytes);
                // A slow server: what it has sent stays unfinished for a while.
                if (stall is { } wait) await Task.Delay(wait);
                ctx.Response.Close();
            }
        });
        var options = new AiProviderOptions { Endpoint = new Uri($"http://127.0.0.1:{port}"), HealthTimeout = health ?? TimeSpan.FromSeconds(3) };
        if (stall is not null) options.RequestTimeout = TimeSpan.FromMilliseconds(500);
        return (new OllamaCompatibleProvider(new HttpClient(), options), http);
    }

    [Fact]
    public async Task Health_reports_version_error_status_and_unreachable()
    {
        var (ok, s1) = Serve(200, """{"version":"0.9.1"}""");
        using (s1) Assert.Equal((AiHealthState.Healthy, "0.9.1"), ((await ok.CheckHealthAsync()).State, (await ok.CheckHealthAsync()).ServerVersion));
        var (bad, s2) = Serve(500, "");
        using (s2) Assert.Equal(AiHealthState.Error, (await bad.CheckHealthAsync()).State);
        var gone = new OllamaCompatibleProvider(new HttpClient(), new AiProviderOptions { Endpoint = new Uri("http://127.0.0.1:1") });
        Assert.Equal(AiHealthState.Unreachable, (await gone.CheckHealthAsync()).State);
    }

    [Fact]
    public async Task Streamed_chat_yields_deltas_then_done_and_the_conversation_keeps_the_reply()
    {
        var (ai, s) = Serve(200, """
            {"message":{"content":"Hel"},"done":false}

            {"message":{"content":""},"done":false}
            {"message":{"content":"lo"},"done":false}
            {"message":{"content":"!"},"done":true,"done_reason":"stop"}
            {"message":{"content":"ignored"},"done":false}
            """);
        using (s)
        {
            var chat = new Conversation(Conversation.DefaultSystemPrompt);
            var seen = new List<string>();
            Assert.Equal("Hello!", await chat.SendAsync(ai, "hi", seen.Add));
            Assert.Equal(["Hel", "lo", "!"], seen);
            Assert.Equal([ChatRole.User, ChatRole.Assistant], chat.Messages.Select(m => m.Role));
        }
    }

    [Fact]
    public async Task Chat_errors_become_provider_exceptions()
    {
        var (missing, s1) = Serve(404, """{"error":"model not found"}""");
        using (s1)
        {
            var e = await Assert.ThrowsAsync<AiProviderException>(() => missing.ChatAsync(new AiChatRequest([new(ChatRole.User, "x")])));
            Assert.Equal("TaltaTia AI error (HTTP 404): model not found", e.Message);
        }
        var (inBody, s2) = Serve(200, """{"error":"overloaded"}""");
        using (s2) await Assert.ThrowsAsync<AiProviderException>(() => inBody.ChatAsync(new AiChatRequest([new(ChatRole.User, "x")])));
        var (cut, s3) = Serve(200, """{"message":{"content":"a"},"done":false}""");
        using (s3) await Assert.ThrowsAsync<AiProviderException>(async () =>
        {
            await foreach (var _ in cut.StreamChatAsync(new AiChatRequest([new(ChatRole.User, "x")]))) { }
        });
        // The request timeout while the reply streams is the provider's failure, not a cancel.
        var (slow, s4) = Serve(200, """{"message":{"content":"a"},"done":false}""" + "\n", stall: TimeSpan.FromSeconds(5));
        using (s4) Assert.Equal("TaltaTia AI took too long to answer.", (await Assert.ThrowsAsync<AiProviderException>(async () =>
        {
            await foreach (var _ in slow.StreamChatAsync(new AiChatRequest([new(ChatRole.User, "x")]))) { }
        })).Message);
        Assert.Throws<AiProviderException>(() => new OllamaCompatibleProvider(new HttpClient(),
            new AiProviderOptions { Endpoint = new Uri("http://example.com:11434") }));
    }

    [Fact]
    public void Conversation_trims_oldest_turns_but_keeps_the_newest()
    {
        var chat = new Conversation("sys", maxHistoryChars: 20);
        chat.AddUser("old turn 12");
        chat.AddAssistant("0123456789");
        chat.AddUser("a newest turn over the budget");
        Assert.Equal(["sys", "a newest turn over the budget"], chat.BuildRequestMessages().Select(m => m.Content));
        var small = new Conversation("sys", maxHistoryChars: 100);
        small.AddUser("a"); small.AddAssistant("b");
        Assert.Equal([ChatRole.System, ChatRole.User, ChatRole.Assistant], small.BuildRequestMessages().Select(m => m.Role));
    }

    sealed class Prompt(PermissionDecision answer) : IAiPermissionPrompt
    {
        public int Asked;
        public Task<PermissionDecision> AskAsync(AiCapability c, string reason, CancellationToken ct) { Asked++; return Task.FromResult(answer); }
    }

    [Fact]
    public async Task Permission_gate_refuses_never_allowed_first_then_remembers_session_grants()
    {
        var yes = new Prompt(PermissionDecision.AllowForSession);
        var gate = new AiPermissionGate(yes);
        Assert.False(await gate.RequestAsync(AiCapability.RunCommands, "r"));
        Assert.Equal(0, yes.Asked);
        Assert.True(await gate.RequestAsync(AiCapability.ReadCurrentPage, "r"));
        Assert.True(await gate.RequestAsync(AiCapability.ReadCurrentPage, "r"));
        Assert.Equal(1, yes.Asked);
        gate.RevokeAll();
        Assert.False(gate.HasSessionGrant(AiCapability.ReadCurrentPage));

        var once = new Prompt(PermissionDecision.AllowOnce);
        var gate2 = new AiPermissionGate(once);
        await gate2.RequestAsync(AiCapability.LaunchGame, "r");
        await gate2.RequestAsync(AiCapability.LaunchGame, "r");
        Assert.Equal(2, once.Asked);
        Assert.False(await new AiPermissionGate(new Prompt(PermissionDecision.Deny)).RequestAsync(AiCapability.LaunchGame, "r"));
    }
}
