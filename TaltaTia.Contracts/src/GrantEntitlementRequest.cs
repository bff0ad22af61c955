/*
 * Pairs a user and a game by their Guid ids with a free-text reason.
 */
namespace TaltaTia.Contracts;

public sealed record GrantEntitlementRequest(Guid UserId, Guid GameId, string Reason);
