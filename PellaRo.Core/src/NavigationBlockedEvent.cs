/*
 * Records a navigation blocked in a tab, with its verdict and reason.
 */
using PellaRo.Core.Navigation;

namespace PellaRo.Core;

public sealed record NavigationBlockedEvent(Guid TabId, string Url, NavigationVerdict Verdict, string Reason);
