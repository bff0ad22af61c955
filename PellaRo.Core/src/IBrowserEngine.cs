using PellaRo.Core.Profiles;

namespace PellaRo.Core;

/// <summary>A platform's browser engine: checks its runtime and opens sessions on a profile.</summary>
public interface IBrowserEngine
{
    string Name { get; }

    BrowserRuntimeStatus CheckRuntime();

    Task<IBrowserSession> CreateSessionAsync(
        BrowserProfile profile,
        BrowserSessionOptions options,
        CancellationToken ct = default);
}
