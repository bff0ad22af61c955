/*
 * Links the tab a popup opened to the tab that opened it.
 */
namespace PellaRo.Core;

public sealed record PopupEvent(Guid OpenerTabId, Guid NewTabId);
