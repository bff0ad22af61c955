/*
 * The chat and health records that flow between callers and a provider: one message, a request,
 * a whole reply, one streamed piece, and the outcome of a health probe.
 */
namespace TaltaTia.AI;

public sealed record ChatMessage(ChatRole Role, string Content);

/// <summary>A null model selects the provider's default; the 0.2 temperature keeps answers steady.</summary>
public sealed record AiChatRequest(
    IReadOnlyList<ChatMessage> Messages,
    string? Model = null,
    double? Temperature = 0.2,
    int? MaxTokens = null);

public sealed record AiChatResult(
    string Model,
    string Text,
    string? FinishReason,
    int? PromptTokens,
    int? CompletionTokens);

/// <summary>Content is the new delta only; the last chunk has Done set.</summary>
public sealed record AiChatChunk(string Content, bool Done, string? FinishReason);

public sealed record AiHealth(AiHealthState State, string Endpoint, string? ServerVersion, string? Detail)
{
    public bool IsHealthy => State == AiHealthState.Healthy;
}
