namespace PellaRo.Core;

public enum BrowserRuntimeState
{
    Available,
    /// <summary>The engine's runtime isn't installed.</summary>
    Missing,
    /// <summary>The engine can't run here; Detail says why.</summary>
    Unsupported,
    /// <summary>No adapter for this platform: the same state as <see cref="Unsupported"/>.</summary>
    UnsupportedPlatform = Unsupported,
    /// <summary>The runtime check itself failed; Detail holds the error.</summary>
    Error,
}
