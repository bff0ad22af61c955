/*
 * Immutable snapshot of an engine runtime's state; IsAvailable is true only for Available.
 */
namespace PellaRo.Core;

public sealed record BrowserRuntimeStatus(
    BrowserRuntimeState State,
    string EngineName,
    string? Version,
    string Detail)
{
    public bool IsAvailable => State == BrowserRuntimeState.Available;
}
