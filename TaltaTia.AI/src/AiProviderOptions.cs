/*
 * Holds the AI runtime's endpoint, model and timeout settings. Validate checks the endpoint and
 * model before any request and reports every failure as AiProviderException. The URL must be
 * absolute http or https. An off-machine host needs AllowRemoteEndpoint, and plain http off the
 * machine also needs AllowInsecureRemote. The timeouts and ContextWindow are only stored here and
 * are not checked.
 */
namespace TaltaTia.AI;

/// <summary>
/// Configuration for connecting to the AI runtime. By default this targets a loopback
/// endpoint on this PC; remote endpoints are rejected unless explicitly allowed.
/// </summary>
public sealed class AiProviderOptions
{
    /// <summary>Base URL of the AI runtime (for example http://127.0.0.1:11435).</summary>
    public Uri Endpoint { get; set; } = new("http://127.0.0.1:11435");

    /// <summary>Model tag to use for chat.</summary>
    public string Model { get; set; } = "taltatia:4b";

    /// <summary>Allow connecting to a non-loopback endpoint. Off by default so nothing leaves this PC.</summary>
    public bool AllowRemoteEndpoint { get; set; }

    /// <summary>Permit plain-HTTP remote endpoints. Requires <see cref="AllowRemoteEndpoint"/>.</summary>
    public bool AllowInsecureRemote { get; set; }

    /// <summary>Timeout for the lightweight health probe.</summary>
    public TimeSpan HealthTimeout { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>Timeout for a chat response stream. Generous because local generation can be slow.</summary>
    public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>Optional context window to request.</summary>
    public int? ContextWindow { get; set; } = 16384;

    /// <summary>Validate that the endpoint is allowed before any request is made.</summary>
    public void Validate()
    {
        // IsAbsoluteUri is tested first because reading Scheme or IsLoopback on a relative Uri
        // throws InvalidOperationException instead of giving a clear message.
        if (!Endpoint.IsAbsoluteUri || (Endpoint.Scheme != Uri.UriSchemeHttp && Endpoint.Scheme != Uri.UriSchemeHttps))
        {
            throw new AiProviderException($"AI endpoint must be an http(s) URL: {Endpoint}");
        }

        // A loopback endpoint skips both remote flags, so http on this PC is always accepted.
        var isLoopback = Endpoint.IsLoopback;
        if (!isLoopback)
        {
            if (!AllowRemoteEndpoint)
            {
                throw new AiProviderException(
                    $"AI endpoint {Endpoint} is not on this PC. Enable remote AI endpoints in Settings to use it.");
            }
            // AllowInsecureRemote is only consulted after AllowRemoteEndpoint passed, so setting
            // it alone never admits a remote host.
            if (Endpoint.Scheme != Uri.UriSchemeHttps && !AllowInsecureRemote)
            {
                throw new AiProviderException($"Remote AI endpoint {Endpoint} must use https.");
            }
        }

        // An empty or whitespace model fails even when the endpoint is valid.
        if (string.IsNullOrWhiteSpace(Model))
        {
            throw new AiProviderException("No AI model is configured.");
        }
    }
}
