/*
 * Lists the three ways an account may come to hold a game.
 */
namespace TaltaTia.Contracts;

/// <summary>How a held game was obtained.</summary>
public enum EntitlementSource
{
    Purchased,
    Grant,
    Free,
}
