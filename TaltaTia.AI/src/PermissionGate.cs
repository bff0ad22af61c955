/*
 * Decides whether the assistant may use a capability, combining a fixed deny list, grants
 * remembered for this session and a user prompt. Checks run in that order: never-allowed
 * capabilities are refused before anything else. Only a session grant or a fresh answer from the
 * injected prompt can return true.
 */
namespace TaltaTia.AI;

/// <summary>
/// What TaltaTia AI wants to be allowed to do. Mirrors the declarations in the manifest.
/// The loader grants only what a plugin declared AND a user approved — declaration is necessary,
/// never sufficient.
/// </summary>
public enum AiCapability
{
    // ---- allowed with consent ----
    ReadCurrentPage,
    ReadSelectedText,
    ReadGameLibrary,     // titles + install state only, never file paths
    LaunchGame,

    // ---- denied to plugins outright, regardless of declaration or consent ----
    // These exist so the gate can *refuse to ask* for them: a plugin that declares RunCommands has
    // not earned a prompt, it has earned a rejection.
    ModifyFiles,
    RunCommands,
    InstallSoftware,
}

/// <summary>
/// Deny is the first member, so the default value of this enum is Deny.
/// </summary>
public enum PermissionDecision { Deny, AllowOnce, AllowForSession }

public interface IAiPermissionPrompt
{
    Task<PermissionDecision> AskAsync(AiCapability capability, string reason, CancellationToken ct);
}

/// <summary>
/// The single chokepoint for AI permissions. There is deliberately only one place that can return
/// <see cref="PermissionDecision"/> other than Deny-by-default: the injected prompt.
/// </summary>
public sealed class AiPermissionGate
{
    /// <summary>Never offered to a user. A bad prompt should not be able to buy these.</summary>
    public static readonly IReadOnlySet<AiCapability> NeverAllowed = new HashSet<AiCapability>
    {
        AiCapability.ModifyFiles,
        AiCapability.RunCommands,
        AiCapability.InstallSoftware,
    };

    /// <summary>
    /// This set only grows through the prompt path, which runs after the NeverAllowed check, so a
    /// never-allowed capability can't end up in it.
    /// </summary>
    private readonly HashSet<AiCapability> _sessionGrants = new();
    private IAiPermissionPrompt _prompt;

    public AiPermissionGate(IAiPermissionPrompt prompt)
    {
        _prompt = prompt;
    }

    /// <summary>
    /// True only if the user has (now or previously) granted this capability this session, or chose
    /// AllowOnce for this call. Never-allowed capabilities return false without ever touching the prompt.
    /// </summary>
    public async Task<bool> RequestAsync(AiCapability capability, string reason, CancellationToken ct = default)
    {
        if (NeverAllowed.Contains(capability))
            return false;

        // A capability granted for the session returns true without prompting again.
        if (_sessionGrants.Contains(capability))
            return true;

        // If AskAsync throws, or is cancelled through ct, the exception passes to the caller and
        // nothing is recorded.
        var decision = await _prompt.AskAsync(capability, reason, ct);
        // AllowOnce is not stored, so the next request for the same capability prompts again.
        if (decision == PermissionDecision.AllowForSession)
            _sessionGrants.Add(capability);

        return decision != PermissionDecision.Deny;
    }

    /// <summary>
    /// After this, every capability except those in NeverAllowed prompts the user again on its next
    /// request.
    /// </summary>
    public void RevokeAll() => _sessionGrants.Clear();

    public bool HasSessionGrant(AiCapability c) => _sessionGrants.Contains(c);
}
