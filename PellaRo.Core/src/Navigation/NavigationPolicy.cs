namespace PellaRo.Core.Navigation;

/// <summary>
/// Decides where a tab may go. Web pages (http, https) pass, and so do PellaRo's internal pages.
/// Schemes only the browser itself may open (javascript:, file: and the like) are denied; any
/// other scheme hands the address to another app (mailto:, tel:, …) and is reported as such.
/// The reason is shown to the user.
/// </summary>
public sealed class NavigationPolicy
{
    private const string InternalHost = "home.pellaro";

    private static readonly HashSet<string> BrowserOnlySchemes = new(StringComparer.OrdinalIgnoreCase)
    {
        "javascript", "file", "data", "blob", "filesystem", "view-source", "chrome", "edge",
    };

    public (NavigationVerdict Verdict, string Reason) Evaluate(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return (NavigationVerdict.Denied, "That address isn't valid.");
        if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || IsInternal(url))
            return (NavigationVerdict.Allow, "");
        if (BrowserOnlySchemes.Contains(uri.Scheme))
            return (NavigationVerdict.Denied, $"PellaRo doesn't open {uri.Scheme}: addresses.");
        return (NavigationVerdict.DeniedProtocol, $"This link wants to open another app ({uri.Scheme}:).");
    }

    /// <summary>PellaRo's own pages: about: pages and the https://home.pellaro/ chrome.</summary>
    public bool IsInternal(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == "about"
                || (uri.Scheme == Uri.UriSchemeHttps && uri.IdnHost.Equals(InternalHost, StringComparison.OrdinalIgnoreCase)));
}
