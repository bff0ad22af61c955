namespace TaltaTia.Contracts;

/// <summary>
/// Public view of a user profile.
/// </summary>
/// <param name="UserId">Stable user identifier.</param>
/// <param name="Email">Account email address.</param>
/// <param name="DisplayName">Public display name shown in the UI.</param>
/// <param name="Bio">Short public bio.</param>
/// <param name="AvatarUrl">Optional absolute or relative URL of the avatar image.
///     <c>null</c> when no custom avatar is set — callers can fall back to a
///     gravatar or generated avatar.</param>
/// <param name="CreatedUtc">Account creation timestamp.</param>
public sealed record ProfileDto(
    Guid UserId,
    string Email,
    string DisplayName,
    string Bio,
    string? AvatarUrl,
    DateTime CreatedUtc,
    bool NameChosen = false);

/// <summary>
/// Payload to update the current user's profile.
/// </summary>
/// <param name="DisplayName">New display name.</param>
/// <param name="Bio">New bio.</param>
/// <param name="AvatarUrl">New avatar URL; pass <c>null</c> to clear it back to
///     the default gravatar.</param>
public sealed record UpdateProfileRequest(string DisplayName, string Bio, string? AvatarUrl);
