namespace TaltaTia.Contracts;

/// <summary>
/// Request payload to claim the developer role.
/// </summary>
/// <param name="StudioName">Public studio name.</param>
/// <param name="Website">Optional studio website (without scheme is fine).</param>
public sealed record RegisterDeveloperRequest(string StudioName, string Website);

/// <summary>
/// Public developer profile.
/// </summary>
/// <param name="Id">Developer id (same as the user id).</param>
/// <param name="StudioName">Studio name.</param>
/// <param name="Website">Website, empty when not set.</param>
/// <param name="CreatedUtc">Creation timestamp.</param>
public sealed record DeveloperDto(Guid Id, string StudioName, string Website, DateTime CreatedUtc);
