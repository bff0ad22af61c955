using System;

namespace TaltaTia.Contracts;

/// <summary>Приглашение в демку игры, адресованное пользователю.</summary>
public sealed record LauncherGameInviteDto(
    Guid Id,
    Guid GameId,
    string GameTitle,
    Guid FromUserId,
    string FromName,
    DateTime CreatedUtc,
    DateTime ExpiresUtc);
