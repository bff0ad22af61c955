/*
 * Declares the backend contract that callers code against: a health probe that reports failure
 * instead of throwing, model listing, and two chat paths that take the same AiChatRequest. One
 * path returns a single AiChatResult; the other yields AiChatChunk events that end in one Done or
 * Error. Every call takes an optional CancellationToken.
 */
using System.Runtime.CompilerServices;

namespace TaltaTia.AI;

/// <summary>
/// Pluggable LLM backend.
/// </summary>
public interface IAiProvider
{
    AiProviderInfo Info { get; }

    /// <summary>Cheap reachability + version check. Returns Healthy=false instead of throwing.</summary>
    Task<AiHealth> CheckHealthAsync(CancellationToken ct = default);

    Task<IReadOnlyList<AiModelInfo>> ListModelsAsync(CancellationToken ct = default);

    /// <summary>Non-streaming chat. Useful for callers that don't need progressive output.</summary>
    Task<AiChatResult> ChatAsync(AiChatRequest request, CancellationToken ct = default);

    /// <summary>Streaming chat — yields <see cref="AiChatEventKind.Token"/> events for the visible reply,
    /// then exactly one terminal <see cref="AiChatEventKind.Done"/> (or <see cref="AiChatEventKind.Error"/>).</summary>
    IAsyncEnumerable<AiChatChunk> StreamChatAsync(AiChatRequest request, CancellationToken ct = default);
}

/// <summary>
/// Denied is explicitly 0, so an unset or default PermissionDecision value means the tool call is
/// rejected.
/// </summary>
public enum PermissionDecision
{
    /// <summary>Reject this tool call. The model will typically retry differently or report failure.</summary>
    Denied = 0,
    /// <summary>Allow this single call only — ask again next time.</summary>
    AllowOnce = 1,
    /// <summary>Allow this exact (toolName, normalized-args) for the rest of the session.</summary>
    AllowForSession = 2,
}
