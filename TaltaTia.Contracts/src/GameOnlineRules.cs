/*
 * Sets lifetimes, size caps and wire strings for online play: launch codes, sessions, tickets,
 * status heartbeats, invites, lobbies and relay passes, plus the words for friend states.
 * Lifetimes come in mixed units, with the unit named in each constant, so comparing them needs a
 * conversion: a 60-second launch code lives a fifth as long as a 5-minute (300-second) ticket, and
 * a 12-hour session is 43,200 seconds.
 */
namespace TaltaTia.Contracts;

/// <summary>
/// Timing and limits for Game Online.
/// </summary>
public static class GameOnlineRules
{
    /// <summary>How long a minted code stays exchangeable for a session ticket.</summary>
    public const int LaunchCodeSeconds = 60;

    /// <summary>How long a verified session stays valid.</summary>
    public const int SessionHours = 12;

    /// <summary>How long a minted session ticket is honoured by a game server.</summary>
    public const int TicketMinutes = 5;

    /// <summary>Longest accepted game area name on a mint request.</summary>
    public const int MaxAudienceLength = 128;

    /// <summary>
    /// Most launch codes a caller may hold unspent at once.
    /// </summary>
    public const int MaxOpenLaunchCodes = 10;

    /// <summary>Longest accepted status text on a heartbeat.</summary>
    public const int MaxStatusLength = 64;

    /// <summary>How long a posted status is believed without a renewing heartbeat.</summary>
    public const int StatusSeconds = 180;

    /// <summary>Longest accepted join hint.</summary>
    public const int MaxJoinInfoLength = 256;

    /// <summary>How long an invite stays redeemable.</summary>
    public const int InviteMinutes = 10;

    /// <summary>Most unanswered invites a sender may hold.</summary>
    public const int MaxOpenInvites = 20;

    /// <summary>
    /// The lower and upper bounds on a lobby's player count, meant to be read as a pair.
    /// </summary>
    public const int MinLobbyPlayers = 2;
    public const int MaxLobbyPlayers = 64;

    /// <summary>Longest accepted lobby display name.</summary>
    public const int MaxLobbyNameLength = 64;

    /// <summary>Most attributes one lobby may carry.</summary>
    public const int MaxLobbyAttributes = 8;

    /// <summary>
    /// These apply to each key and each value on its own, on top of the MaxLobbyAttributes count.
    /// </summary>
    public const int MaxAttributeKeyLength = 32;
    public const int MaxAttributeValueLength = 64;

    /// <summary>One membership grant: how long a lobby is listed without a rewrite.</summary>
    public const int LobbyMemberSeconds = 90;

    /// <summary>Most lobbies a single search returns.</summary>
    public const int MaxLobbySearchResults = 50;

    /// <summary>The three requested visibilities, wire spelling = lowercased label.</summary>
    public const string LobbyPublic = "public";

    /// <summary>
    /// The friends-only and private visibilities, spelled in lowercase like LobbyPublic.
    /// </summary>
    public const string LobbyFriends = "friends";
    public const string LobbyPrivate = "private";

    /// <summary>What a lobby's relay audience starts with; the lobby id follows it.</summary>
    public const string RelayAudiencePrefix = "relay:";

    /// <summary>Lifetime of the relay pass.</summary>
    public const int RelayPassSeconds = 60;

    /// <summary>
    /// Friend states share their spellings with PresenceStates.Offline, Online and InGame, but have
    /// no match for Away.
    /// </summary>
    public const string FriendOffline = "offline";
    public const string FriendOnline = "online";
    public const string FriendInGame = "in-game";
}

/// <summary>
/// Shared spelling for presence states.
/// </summary>
public static class PresenceStates
{
    public const string Online = "online";
    public const string Away = "away";
    public const string InGame = "in-game";

    /// <summary>What an offline member reads as.</summary>
    public const string Offline = "offline";
}
