/*
 * Holds one game entitlement with its title, slug, source, grant time and an optional current
 * version.
 */
namespace TaltaTia.Contracts;

public sealed record EntitlementDto(
    Guid Id,
    Guid GameId,
    string GameTitle,
    string GameSlug,
    EntitlementSource Source,
    DateTime GrantedUtc,
    string? CurrentVersion = null);
