/*
 * Implements IBrowserEngine for a platform without a working adapter. CheckRuntime reports
 * UnsupportedPlatform, and CreateSessionAsync throws instead of returning a session.
 */
using PellaRo.Core.Profiles;

namespace PellaRo.Core;

/// <summary>Adapter placeholder for engines PellaRo does not ship on a given platform.</summary>
public sealed class UnsupportedBrowserEngine : IBrowserEngine
{
    private readonly string _plannedAdapter;

    public UnsupportedBrowserEngine(string plannedAdapter)
    {
        _plannedAdapter = plannedAdapter;
    }

    public string Name => _plannedAdapter;

    public BrowserRuntimeStatus CheckRuntime() => new(
        BrowserRuntimeState.UnsupportedPlatform,
        Name,
        Version: null,
        Detail: $"PellaRo's {_plannedAdapter} adapter is not implemented yet on this platform.");

    /// <summary>
    /// Throws as soon as it is called rather than returning a faulted task, using the same Detail
    /// text that CheckRuntime reports.
    /// </summary>
    public Task<IBrowserSession> CreateSessionAsync(
        BrowserProfile profile,
        BrowserSessionOptions options,
        CancellationToken ct = default)
        => throw new PlatformNotSupportedException(CheckRuntime().Detail);
}
