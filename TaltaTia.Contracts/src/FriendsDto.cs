namespace TaltaTia.Contracts;

/// <summary>Your friends, your pending friend requests and, when present, your game invites.</summary>
public sealed record FriendsDto(
    List<FriendDto> Friends,
    List<FriendRequestDto> Requests,
    List<LauncherGameInviteDto>? GameInvites = null);
