namespace PellaRo.Core.AIIntegration;

/// <summary>
/// The user's go-ahead, given by an action of theirs, to read one tab, optionally only while it
/// shows one origin (scheme://host[:port]).
/// </summary>
public sealed class UserConsent
{
    private UserConsent(Guid tabId, string? origin)
    {
        TabId = tabId;
        Origin = origin;
    }

    public Guid TabId { get; }

    /// <summary>Null covers whatever the tab shows.</summary>
    public string? Origin { get; }

    public static UserConsent FromUserAction(Guid tabId, string? origin) => new(tabId, origin);

    /// <summary>Throws unless this consent covers the tab as it is now.</summary>
    public void EnsureCovers(IBrowserTab tab)
    {
        if (tab.Id != TabId)
            throw new UnauthorizedAccessException("Consent was given for another tab.");
        if (Origin is not null
            && !(Uri.TryCreate(tab.Url, UriKind.Absolute, out var u)
                && string.Equals(u.GetLeftPart(UriPartial.Authority), Origin.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)))
            throw new UnauthorizedAccessException("Consent was given for another site.");
    }
}
