using System.Collections.Generic;

namespace TaltaTia.Contracts;

/// <summary>
/// Заявка на поиск публичной комнаты по параметрам. Если подходящей нет — сервер
/// создаст новую: MaxPlayers обязателен, остальное — как в CreateLobbyRequest.
/// </summary>
public sealed record QuickMatchRequest(
    int MaxPlayers,
    Dictionary<string, string>? Attributes = null,
    string? JoinInfo = null,
    string? Name = null);

/// <summary>Результат подбора: комната и факт создания новой (Created false — присоединились к существующей).</summary>
public sealed record QuickMatchDto(bool Created, LobbyDto Lobby);
