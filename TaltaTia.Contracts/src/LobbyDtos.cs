/*
 * Sealed positional records, so equality compares values, but the Dictionary and List members
 * compare by reference, so two lobbies with equal contents can still be unequal.
 */
namespace TaltaTia.Contracts;

public sealed record LobbySummaryDto(
    Guid Id,
    string Name,
    string Visibility,
    int Players,
    int MaxPlayers,
    string OwnerPlayerId,
    string OwnerName,
    Dictionary<string, string> Attributes,
    DateTime CreatedUtc);

public sealed record LobbyMemberDto(
    string PlayerId,
    string DisplayName,
    bool IsOwner,
    DateTime JoinedUtc);

/// <summary>
/// Unlike the summary, it has no player count or owner name; both must be derived from Members.
/// </summary>
public sealed record LobbyDto(
    Guid Id,
    string Name,
    string Visibility,
    int MaxPlayers,
    string OwnerPlayerId,
    Dictionary<string, string> Attributes,
    string JoinInfo,
    List<LobbyMemberDto> Members,
    DateTime CreatedUtc);

public sealed record KickRequest(string PlayerId);

public sealed record RelayAccessDto(
    string Host,
    int Port,
    Guid GameId,
    Guid Room,
    string Pass,
    DateTime ExpiresUtc);
