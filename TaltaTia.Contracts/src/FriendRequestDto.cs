namespace TaltaTia.Contracts;

/// <summary>A pending friend request. <see cref="Incoming"/> marks the ones addressed to you;
/// the rest are requests you sent.</summary>
public sealed record FriendRequestDto(Guid Id, Guid UserId, string DisplayName, bool Incoming, DateTime CreatedUtc);
