namespace TaltaTia.Contracts;

/// <summary>Asks to add the player identified by <see cref="FriendCode"/> as a friend.</summary>
public sealed record SendFriendRequest(string FriendCode);

/// <summary>What sending a friend request came to. <c>Accepted</c> says whether it ended in a friendship;
/// <c>Request</c> is the request involved, if any.</summary>
public sealed record FriendRequestResult(bool Accepted, FriendRequestDto? Request);

/// <summary>One entry on your Blocked list.</summary>
public sealed record BlockedPlayerDto(Guid UserId, string DisplayName, DateTime CreatedUtc);

/// <summary>Your own status.</summary>
/// <param name="State">The presence state you want to show.</param>
/// <param name="GameId">The game the status refers to, or null for none.</param>
public sealed record PresenceRequest(string State, Guid? GameId);
