/*
 * Caps how many games a single hit list can hold.
 */
namespace TaltaTia.Contracts;

/// <summary>
/// Most games a hit list may hold.
/// </summary>
public static class HitListRules
{
    public const int MaxGames = 500;
}
