using System.Collections.Generic;

namespace TaltaTia.Contracts;

/// <summary>
/// A request to find a public lobby by these settings. If none fits, the server makes a new
/// one: MaxPlayers is required, the rest is as in LobbyRequest.
/// </summary>
public sealed record QuickMatchRequest(
    int MaxPlayers,
    Dictionary<string, string>? Attributes = null,
    string? JoinInfo = null,
    string? Name = null);

/// <summary>The match result: the lobby, and whether it was made new (Created false: an existing one was joined).</summary>
public sealed record QuickMatchDto(bool Created, LobbyDto Lobby);
