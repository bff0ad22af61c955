/*
 * Init-only session settings whose defaults use a DuckDuckGo home page and search prefix, with
 * both ad-blocking flags on.
 */
namespace PellaRo.Core;

public sealed class BrowserSessionOptions
{
    public string HomeUrl { get; init; } = "https://duckduckgo.com/";
    public string SearchTemplate { get; init; } = "https://duckduckgo.com/?q=";
    public bool BlockAds { get; init; } = true;
    public bool BlockYouTubeAds { get; init; } = true;
    /// <summary>
    /// Defaults to a Downloads folder under the user's profile directory.
    /// </summary>
    public string DownloadFolder { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
}
