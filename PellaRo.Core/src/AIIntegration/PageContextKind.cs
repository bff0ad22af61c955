/*
 * Chooses whether a capture reads the page's whole text or just the selection.
 */
namespace PellaRo.Core.AIIntegration;

public enum PageContextKind
{
    PageText,
    Selection,
}
