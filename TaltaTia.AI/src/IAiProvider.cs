/*
 * Defines the contract every model backend fulfils, together with the records and enums that
 * describe providers, models, health and chat roles. Callers choose a backend only through this
 * interface.
 */
namespace TaltaTia.AI;

/// <summary>
/// A backend TaltaTia AI can talk to. Almost every criterion in the spec ("provider-agnostic",
/// "not hard-wired", "switch providers without rewriting surrounding services") is really a
/// statement about this interface being the *only* path to a model.
/// </summary>
public interface IAiProvider
{
    AiProviderInfo Info { get; }

    /// <summary>
    /// In the Ollama-compatible provider, connection failures and timeouts come back as a health
    /// state rather than an exception.
    /// </summary>
    Task<AiHealth> CheckHealthAsync(CancellationToken ct = default);

    Task<IReadOnlyList<AiModelInfo>> ListModelsAsync(CancellationToken ct = default);

    Task<AiChatResult> ChatAsync(AiChatRequest request, CancellationToken ct = default);

    /// <summary>
    /// Streams a chat completion. Each yielded chunk carries a *new delta*, not the accumulated text.
    /// The final chunk has <see cref="AiChatChunk.Done"/> set and may carry a finish reason.
    /// </summary>
    /// <remarks>
    /// Cancelling <paramref name="ct"/> is the primary escape hatch; callers must also be prepared
    /// for the enumeration to simply end without throwing.
    /// </remarks>
    IAsyncEnumerable<AiChatChunk> StreamChatAsync(AiChatRequest request, CancellationToken ct = default);
}

/// <summary>Stable description of a provider instance. Has to be safe to show in the UI.</summary>
public sealed record AiProviderInfo(
    string Name,        // "TaltatiaLLM", "ollama", ...
    string Kind,        // "ollama-compatible", "openai-compatible", ...
    Uri Endpoint,
    string DefaultModel,
    bool IsLocal);

/// <summary>
/// Family, parameter size and size in bytes are nullable because the server may leave them out of a
/// model's entry.
/// </summary>
public sealed record AiModelInfo(
    string Name,
    string? Family,
    string? ParameterSize,
    long? SizeBytes);

/// <summary>
/// Unreachable covers no connection or a timeout; Error means the server answered but with a
/// failure status or unreadable JSON.
/// </summary>
public enum AiHealthState
{
    Healthy,
    Unreachable,
    Error,
}

/// <summary>
/// The Ollama-compatible provider sends the lowercased member name as the message role, so renaming
/// a member changes what the server receives.
/// </summary>
public enum ChatRole
{
    System,
    User,
    Assistant,
}
