using PellaRo.Core.Profiles;

namespace PellaRo.Core;

/// <summary>One profile's tabs on one engine. Disposing closes the tabs and, for a private
/// profile, wipes its data.</summary>
public interface IBrowserSession : IAsyncDisposable
{
    BrowserProfile Profile { get; }

    IReadOnlyList<IBrowserTab> Tabs { get; }

    event EventHandler<IBrowserTab>? TabAdded;
    event EventHandler<IBrowserTab>? TabRemoved;
    event EventHandler<PopupEvent>? PopupOpened;
    event EventHandler<DownloadEvent>? DownloadChanged;
    event EventHandler<NavigationBlockedEvent>? NavigationBlocked;

    /// <summary>Opens a tab; a null url opens the session's home page.</summary>
    Task<IBrowserTab> NewTabAsync(string? url = null);

    void CloseTab(IBrowserTab tab);

    /// <summary>A UI-toolkit view that presents the tab.</summary>
    object CreateView(IBrowserTab tab);
}
