/*
 * Immutable records for friend, presence, invite and lobby data; an invite refers to a lobby only
 * by its LobbyId, while an accepted invite can carry the whole LobbyDto.
 */
namespace TaltaTia.Contracts;

public sealed record GameFriendDto(string PlayerId, string DisplayName, string Presence, string Status);
public sealed record GamePresenceRequest(string Status);
/// <summary>
/// JoinInfo and LobbyId default to null, so an invite can name only the recipient.
/// </summary>
public sealed record GameInviteRequest(string ToPlayerId, string? JoinInfo = null, Guid? LobbyId = null);
public sealed record GameInviteDto(Guid Id, string FromPlayerId, string FromName, DateTime CreatedUtc, DateTime ExpiresUtc, Guid? LobbyId = null);
public sealed record AcceptedInviteDto(Guid Id, string FromPlayerId, string FromName, string JoinInfo, LobbyDto? Lobby = null);

public sealed record LobbyRequest(string Name, string Visibility, int MaxPlayers, Dictionary<string, string>? Attributes = null, string? JoinInfo = null);
