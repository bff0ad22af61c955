/*
 * Keeps a chat thread's full history and builds a trimmed copy of it for each request. The copy
 * starts with the system prompt, followed by the newest turns that fit a character budget.
 * SendAsync records the user turn first, then builds the request, so the new question is always
 * included. It streams the provider's reply chunk by chunk to an optional callback and appends the
 * gathered text as the assistant turn. Messages keeps every turn; trimming only affects what is
 * sent.
 */
namespace TaltaTia.AI;

/// <summary>
/// A single chat thread: a system prompt plus alternating user/assistant turns, trimmed so the
/// request fits the model's context window.
/// </summary>
public sealed class Conversation
{
    /// <summary>Default boundary for TaltaTia's assistant behaviour.</summary>
    public const string DefaultSystemPrompt =
        "You are TaltaTia AI, the assistant built into the TaltaTia gaming platform. You help with games, "
        + "troubleshooting games and the launcher, the PellaRo browser, and game development. You cannot run "
        + "commands, install software or change files yourself: when something needs doing, explain the steps and "
        + "let the user decide. Be concise.";

    private readonly List<ChatMessage> _messages = [];

    public Conversation(string systemPrompt, int maxHistoryChars = 48_000)
    {
        SystemPrompt = systemPrompt;
        MaxHistoryChars = maxHistoryChars;
    }

    /// <summary>Stable identifier the host uses to track this conversation.</summary>
    public Guid Id { get; } = Guid.NewGuid();

    public string SystemPrompt { get; }

    /// <summary>Approximate ceiling for the request history (characters, roughly 4 per token).</summary>
    public int MaxHistoryChars { get; }

    /// <summary>All turns so far, including ones trimmed from the next request.</summary>
    public IReadOnlyList<ChatMessage> Messages => _messages;

    public void AddUser(string text) => _messages.Add(new ChatMessage(ChatRole.User, text));

    public void AddAssistant(string text) => _messages.Add(new ChatMessage(ChatRole.Assistant, text));

    /// <summary>The messages to send: the system prompt plus the most recent turns that fit.</summary>
    public IReadOnlyList<ChatMessage> BuildRequestMessages()
    {
        var history = new List<ChatMessage>();
        // The system prompt counts toward the budget even though it is never trimmed.
        var total = SystemPrompt.Length;
        for (var i = _messages.Count - 1; i >= 0; i--)
        {
            var message = _messages[i];
            // The newest turn is always kept, even if it alone exceeds the budget. The loop stops
            // at the first turn that does not fit, so no older turn is added after it. Example:
            // with budget 48000, a 300-char prompt, a newest turn of 30000 and a next turn of
            // 20000, the total 50300 exceeds 48000 and only the newest turn is sent.
            if (history.Count > 0 && total + message.Content.Length > MaxHistoryChars)
            {
                break;
            }
            history.Add(message);
            total += message.Content.Length;
        }

        // Turns were gathered newest first; reversing restores chronological order after the
        // system message.
        history.Reverse();
        return [new ChatMessage(ChatRole.System, SystemPrompt), .. history];
    }

    /// <summary>
    /// Send the next user turn and stream the reply. Tokens are reported through
    /// <paramref name="onDelta"/> as they arrive; the completed reply is returned and appended.
    /// </summary>
    public async Task<string> SendAsync(
        IAiProvider provider,
        string userText,
        Action<string>? onDelta = null,
        CancellationToken ct = default)
    {
        // The user turn stays in history even if streaming later fails or is cancelled.
        AddUser(userText);
        var reply = new System.Text.StringBuilder();
        try
        {
            await foreach (var chunk in provider.StreamChatAsync(new AiChatRequest(BuildRequestMessages()), ct))
            {
                // Empty chunks are skipped so the callback only sees text.
                if (chunk.Content.Length > 0)
                {
                    reply.Append(chunk.Content);
                    onDelta?.Invoke(chunk.Content);
                }
            }
        }
        finally
        {
            // Running in finally keeps any partial reply after cancellation or an error, but an
            // empty reply adds no assistant turn.
            if (reply.Length > 0)
            {
                AddAssistant(reply.ToString());
            }
        }

        return reply.ToString();
    }
}
