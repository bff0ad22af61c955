namespace PellaRo.Core.AIIntegration;

/// <summary>Reads what the user chose to share from a tab, for the AI assistant.</summary>
public interface IPageContextSource
{
    /// <summary>
    /// Captures the tab's title, address and either its page text or its selection. Throws when
    /// the consent doesn't cover the tab or the page can't be read.
    /// </summary>
    Task<BrowserPageContext> CaptureAsync(
        IBrowserTab tab,
        PageContextKind kind,
        UserConsent consent,
        CancellationToken ct = default);
}
