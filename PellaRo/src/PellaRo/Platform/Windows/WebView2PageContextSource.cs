/*
 * Reads a WebView2 tab's page text or selection for the AI assistant, with its title and
 * address, after checking that the user's consent covers that tab. Text is cut to a cap so one
 * page fits the assistant's conversation budget.
 */
using System.Text.Json;
using PellaRo.Core;
using PellaRo.Core.AIIntegration;

namespace PellaRo.Platform.Windows;

/// <summary>The <see cref="IPageContextSource"/> for <see cref="WebView2Tab"/>s.</summary>
public sealed class WebView2PageContextSource : IPageContextSource
{
    /// <summary>The most characters of page text or selection handed on.</summary>
    public const int MaxChars = 24_000;

    public async Task<BrowserPageContext> CaptureAsync(
        IBrowserTab tab,
        PageContextKind kind,
        UserConsent consent,
        CancellationToken ct = default)
    {
        consent.EnsureCovers(tab);
        if (tab is not WebView2Tab { Core: { } core })
            throw new InvalidOperationException("The page isn't ready yet.");
        string script = kind == PageContextKind.Selection
            ? "window.getSelection().toString()"
            : "document.body.innerText";
        // The result comes back as JSON: a string, or null when the page has no body.
        string text = JsonSerializer.Deserialize<string?>(await core.ExecuteScriptAsync(script).WaitAsync(ct)) ?? "";
        if (text.Length > MaxChars) text = text[..MaxChars];
        return kind == PageContextKind.Selection
            ? new BrowserPageContext(core.Source, core.DocumentTitle, "", text)
            : new BrowserPageContext(core.Source, core.DocumentTitle, text, null);
    }
}
