/*
 * Keeps one pinned signing key per API base URL in memory, matching case-insensitively; Set
 * replaces any earlier pin, and nothing persists across restarts.
 */
using TaltaTia.Contracts;

namespace TaltaTia.Desktop.Services;

/// <summary>In-memory store of pinned signing keys, one per API base URL
/// (compared case-insensitively).</summary>
public sealed class MemoryKeyPinStore : IKeyPinStore
{
    private readonly Dictionary<string, SigningKeyDto> _pins =
        new(StringComparer.OrdinalIgnoreCase);

    public SigningKeyDto? Get(string apiBaseUrl) => _pins.GetValueOrDefault(apiBaseUrl);

    public void Set(string apiBaseUrl, SigningKeyDto key) => _pins[apiBaseUrl] = key;
}
