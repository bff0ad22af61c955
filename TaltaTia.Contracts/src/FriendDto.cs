namespace TaltaTia.Contracts;

/// <summary>A member of your friends list. <see cref="Unread"/> is the number of unseen items from this friend.</summary>
public sealed record FriendDto(Guid UserId, string DisplayName, string Presence, string GameTitle, DateTime? LastSeenUtc, int Unread, DateTime FriendsSinceUtc,
    string? GameStatus = null);
