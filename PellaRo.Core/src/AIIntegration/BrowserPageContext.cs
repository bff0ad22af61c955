namespace PellaRo.Core.AIIntegration;

/// <summary>What was captured from a page: its text for PageText, its selection for Selection.</summary>
public sealed record BrowserPageContext(string Url, string Title, string Text, string? SelectedText);
