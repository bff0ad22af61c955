using System;

namespace TaltaTia.Contracts;

/// <summary>An invite to play a game, addressed to the user.</summary>
public sealed record LauncherGameInviteDto(
    Guid Id,
    Guid GameId,
    string GameTitle,
    Guid FromUserId,
    string FromName,
    DateTime CreatedUtc,
    DateTime ExpiresUtc);
