using System.Text.Json;

namespace PellaRo.Core.Security;

/// <summary>
/// Single seam for messages crossing the renderer boundary. Anything the trusted
/// chrome asks PellaRo to do arrives as a JSON string; this decides whether it
/// is allowed to.
///
/// Order is deliberate: origin, then size, then depth, then schema.
///
/// Trusted origins are normalized the same way the source is. An origin that
/// cannot be normalized is dropped rather than accepted.
///
///   - Origins are compared as scheme://host[:non-default-port], https only,
///     default port omitted.
///   - Messages are only accepted from trusted sources.
///   - Messages are discarded once they cross the configured size limit.
///   - Messages are discarded once they nest deeper than 16 levels. Enforced
///     through JsonDocumentOptions so parsing aborts rather than counting after.
///   - Each message is parsed once and accepted only with a {type:string}
///     body that the caller recognizes. Unknown types are dropped.
/// </summary>
public sealed class WebMessageGate
{
    private readonly HashSet<string> _origins;
    private readonly HashSet<string> _types;

    public WebMessageGate(
        IEnumerable<string> trustedOrigins,
        IEnumerable<string> allowedTypes,
        int maxBytes = 64 * 1024)
    {
        _origins = new(trustedOrigins.Select(NormalizeOrigin).OfType<string>(), StringComparer.OrdinalIgnoreCase);
        _types = new(allowedTypes, StringComparer.Ordinal);
        MaxBytes = maxBytes;
    }

    public int MaxBytes { get; }

    /// <summary>scheme://host[:non-default-port]. Null when it cannot be trusted.</summary>
    public static string? NormalizeOrigin(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }

        return $"{u.Scheme}://{u.IdnHost}{(u.IsDefaultPort ? "" : $":{u.Port}")}";
    }

    /// <summary>
    /// Returns true and hands back the type and parsed payload only when the
    /// message is from a trusted source, within size, shallow enough, and a known
    /// shape. Anything else is dropped.
    /// </summary>
    public bool TryAccept(
        string sourceUrl,
        string? json,
        out string? type,
        out JsonElement payload)
    {
        type = "";
        payload = default;

        if (NormalizeOrigin(sourceUrl) is not { } origin || !_origins.Contains(origin))
        {
            return false;
        }

        if (json is null or { Length: 0 } || System.Text.Encoding.UTF8.GetByteCount(json) > MaxBytes)
        {
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });

            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (!doc.RootElement.TryGetProperty("type", out var t) || t.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            type = t.GetString();
            if (!_types.Contains(type!))
            {
                return false;
            }

            payload = doc.RootElement.Clone();
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
