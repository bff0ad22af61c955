/*
 * Gathers the social API's route strings and the account records sent over them. Every route is
 * built from Base: fixed paths as constant interpolations, and id paths by methods that insert the
 * Guid in its default hyphenated form, so changing Base moves them all.
 */
namespace TaltaTia.Contracts;

/// <summary>
/// Identity & social graph. The authoritative account
/// is the Backend's (it projects the user_social_* tables, signed in over the shared JWT);
/// the launcher mirrors friends/requests/blocks/one-unread into a local cache for offline
/// display; chat is NEVER mirrored. Every action is AUTHORIZED (a request moves only on the
/// peer's accept, a block is upheld on every send, game invites are signed). Presence is
/// local and ephemeral — gated on communications, last-known after drop — and this light
/// message set stays OUTSIDE the signed-content authority range.
/// </summary>
public static class SocialRoutes
{
    /// <summary>
    /// Launcher-bearer social surface, served DIRECTLY by the launcher's separate social
    /// Backend — like every /api/launcher/* route it is deliberately absent from the edge routes.
    /// </summary>
    public const string Base = "/api/social";

    /// <summary>Mine: the local display identity and friend code (also the startup probe).</summary>
    public const string Me = $"{Base}/me";

    /// <summary>Rotate my friend code (invalidates the one a request was sent to).</summary>
    public const string NewFriendCode = $"{Base}/me/friend-code";

    public const string Friends = $"{Base}/friends";

    /// <summary>
    /// Friend and Block address one item under their collection route by user id; Request and
    /// Accept do the same by request id.
    /// </summary>
    public static string Friend(Guid userId) => $"{Friends}/{userId}";

    public const string Requests = $"{Base}/friend-requests";

    public static string Accept(Guid requestId) => $"{Requests}/{requestId}/accept";

    public static string Request(Guid requestId) => $"{Requests}/{requestId}";

    public const string Blocks = $"{Base}/blocks";

    public static string Block(Guid userId) => $"{Blocks}/{userId}";

    public const string Presence = $"{Base}/presence";

    /// <summary>
    /// Game invites are addressed by the invite's own id, not by a friend id.
    /// </summary>
    public static string GameInvite(Guid inviteId) => $"{Base}/game-invites/{inviteId}";

    /// <summary>
    /// The after cursor is added only when it is given: Messages(id, 42) ends in
    /// "messages?after=42", null gives the bare collection, and zero still adds the query.
    /// </summary>
    public static string Messages(Guid friendId, long? after = null) =>
        after is { } a ? $"{Base}/chats/{friendId}/messages?after={a}" : $"{Base}/chats/{friendId}/messages";

    public static string Read(Guid friendId) => $"{Base}/chats/{friendId}/read";
}

/// <summary>GET /api/social/me — the launcher's local view of its own account.</summary>
public sealed record SocialMeDto(
    Guid UserId,
    string DisplayName,
    bool NameChosen,
    string FriendCode,
    bool AppearOffline);

/// <summary>The at-rest social privacy preference.</summary>
public sealed record UpdateSocialSettingsRequest(bool AppearOffline);

public static class SocialRules
{
    /// <summary>Letters and digits that can't be mistaken for one another (no 0/O, 1/I).</summary>
    public const string FriendCodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// "abcde 23456", "ABCDE23456" and "ABCDE-23456" all give "ABCDE-23456"; anything that is not
    /// ten characters of the alphabet gives null.
    /// </summary>
    public static string? NormalizeFriendCode(string? code)
    {
        if (code is null) return null;
        var chars = string.Concat(code.Where(c => !char.IsWhiteSpace(c) && c != '-')).ToUpperInvariant();
        if (chars.Length != 10 || chars.Any(c => !FriendCodeAlphabet.Contains(c))) return null;
        return $"{chars[..5]}-{chars[5..]}";
    }
}
