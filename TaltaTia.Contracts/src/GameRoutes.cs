/*
 * Collects the string routes of the game web API, the prefixes of the game's launch arguments, and
 * the records sent as request bodies and responses on those routes. Fixed routes are constants
 * under /api/game. Routes for one invite or lobby are built by putting its Guid after the Invites
 * or Lobbies path and, for actions, a verb segment after that. Each launch argument prefix ends in
 * an equals sign, so the value follows it with no space.
 */
namespace TaltaTia.Contracts;

/// <summary>
/// Routes for the game sessions API, and the arguments put on the game
/// command line when it is launched.
/// </summary>
public static class GameRoutes
{
    /// <summary>
    /// Every route below spells out this prefix in full instead of building on Root, so changing
    /// Root alone leaves them unchanged.
    /// </summary>
    public const string Root         = "/api/game";
    public const string Session      = "/api/game/session";
    public const string Me           = "/api/game/me";
    public const string Tickets      = "/api/game/tickets";
    public const string VerifyTicket = "/api/game/tickets/verify";
    public const string TicketKey    = "/api/game/ticket-key";
    public const string Friends      = "/api/game/friends";
    public const string Presence     = "/api/game/presence";
    public const string Invites      = "/api/game/invites";
    public const string Lobbies      = "/api/game/lobbies";
    /// <summary>
    /// The matchmaking segment has no constant of its own; only this quick path is defined.
    /// </summary>
    public const string QuickMatch   = "/api/game/matchmaking/quick";

    /// <summary>
    /// The launch argument that carries an accepted game invite:
    /// <c>TaltaTia.exe -taltatia-invite=4f1c…</c>.
    /// </summary>
    public const string InviteArgument = "-taltatia-invite=";

    /// <summary>
    /// The launch argument that carries the player's launch code:
    /// <c>TaltaTia.exe -taltatia-code=XYZW-…</c>.
    /// </summary>
    public const string CodeArgument = "-taltatia-code=";

    /// <summary>
    /// The launch argument that carries the address of the server to connect to:
    /// <c>TaltaTia.exe -taltatia-server=host:port</c>.
    /// </summary>
    public const string ServerArgument = "-taltatia-server=";

    /// <summary>
    /// The launch argument that names a game:
    /// <c>TaltaTia.exe -taltatia-game=TaltaTia</c>. May repeat.
    /// </summary>
    public const string GameArgument = "-taltatia-game=";

    /// <summary>
    /// A Guid interpolates in its default 36-character hyphenated form, and no trailing slash is
    /// added. The id is not checked, so any Guid yields a route.
    /// </summary>
    public static string Invite(Guid id) => $"{Invites}/{id}";
    /// <summary>
    /// This is the path Invite returns for the same id, plus an accept segment.
    /// </summary>
    public static string AcceptInvite(Guid id) => $"{Invites}/{id}/accept";
    public static string Lobby(Guid id) => $"{Lobbies}/{id}";
    /// <summary>
    /// Join, leave, kick and relay all extend the path Lobby returns for the same id with one
    /// action segment.
    /// </summary>
    public static string JoinLobby(Guid id) => $"{Lobbies}/{id}/join";
    public static string LeaveLobby(Guid id) => $"{Lobbies}/{id}/leave";
    public static string KickFromLobby(Guid id) => $"{Lobbies}/{id}/kick";
    public static string LobbyRelay(Guid id) => $"{Lobbies}/{id}/relay";
}

/// <summary>A launch code and when it expires.</summary>
public sealed record LaunchCodeDto(string Code, DateTime ExpiresUtc);

/// <summary>Body for /session: the launch code to exchange for a session.</summary>
public sealed record GameSessionRequest(string Code);

/// <summary>The player a session or ticket belongs to, in a game.</summary>
public sealed record GamePlayerDto(Guid GameId, string PlayerId, string DisplayName);

/// <summary>What /session returns: a token, when it expires and who it is for.</summary>
public sealed record GameSessionDto(string Token, DateTime ExpiresUtc, GamePlayerDto Player);

/// <summary>Body for /tickets: which audience the ticket is for.</summary>
public sealed record GameTicketRequest(string? Audience = null);

/// <summary>A ticket and when it expires.</summary>
public sealed record GameTicketDto(string Ticket, DateTime ExpiresUtc);

/// <summary>Body for /tickets/verify: a ticket to check, for a game and an audience.</summary>
public sealed record VerifyTicketRequest(string Ticket, Guid GameId, string? Audience = null);

/// <summary>
/// The answer about a ticket: whether it is valid, a reason, and the player
/// it belongs to.
/// </summary>
public sealed record TicketCheckDto(bool Valid, string? Reason, GamePlayerDto? Player);

/// <summary>Body for the online/offline signals.</summary>
public sealed record SetOnlineRequest(bool SignIn);
