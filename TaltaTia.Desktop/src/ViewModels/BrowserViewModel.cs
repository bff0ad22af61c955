/*
 * Hosts the browser page over a session from the app's browser engine, which is built lazily on
 * first activation and only if the engine's runtime check passes. Session events keep the Tabs and
 * Downloads collections in step, and a blocked navigation or a risky download is reported through
 * Notice. Choosing a tab swaps Content for a view of that tab and copies its URL into Address.
 * Each tab view model copies its tab's title, URL and loading state whenever the tab raises
 * Changed.
 */
using System.Collections.ObjectModel;
using TaltaTia.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PellaRo.Core;
using PellaRo.Core.Downloads;
using PellaRo.Core.Navigation;
using PellaRo.Core.Profiles;

namespace TaltaTia.Desktop.ViewModels;

/// <summary>The Web Browser page: a thin client over a PellaRo session.</summary>
public sealed partial class BrowserViewModel : ViewModelBase, IAsyncDisposable
{
    private readonly AppServices _services;
    private IBrowserSession? _session;
    /// <summary>
    /// Holds the one initialization task, so repeated activations await the same run instead of
    /// building a second session.
    /// </summary>
    private Task? _init;

    [ObservableProperty] private BrowserTabViewModel? selectedTab;
    [ObservableProperty] private string address = "";
    [ObservableProperty] private object? content;
    [ObservableProperty] private bool isReady;
    [ObservableProperty] private bool isStarting;
    [ObservableProperty] private string? runtimeMessage;
    [ObservableProperty] private string? notice;
    [ObservableProperty] private bool showDownloads;

    public BrowserViewModel(AppServices services)
    {
        _services = services;
        Tabs = [];
        Downloads = [];
    }

    public ObservableCollection<BrowserTabViewModel> Tabs { get; }

    public ObservableCollection<DownloadItemViewModel> Downloads { get; }

    public BrowserRuntimeStatus? Runtime { get; private set; }

    public IBrowserSession? Session => _session;

    /// <summary>Raised when the "Ask AI" command is invoked on this page.</summary>
    public event EventHandler? AskAiRequested;

    /// <summary>Builds the browser once, asynchronously. Safe to call repeatedly.</summary>
    public override Task ActivateAsync() => _init ??= InitializeAsync();

    private async Task InitializeAsync()
    {
        IsStarting = true;
        try
        {
            // This page only consumes the runtime check and shows a message when the runtime isn't available.
            Runtime = _services.BrowserEngine.CheckRuntime();
            // On an unavailable runtime, the method returns with IsReady false and _session null,
            // so every command that checks the session or the selected tab does nothing.
            if (!Runtime.IsAvailable)
            {
                RuntimeMessage =
                    Runtime.State == BrowserRuntimeState.Missing
                        ? "PellaRo needs the Microsoft Edge WebView2 Runtime, which isn't installed on this PC. Install it from Microsoft (search \"WebView2 Runtime\") and reopen this page. The rest of TaltaTia keeps working."
                        : Runtime.State == BrowserRuntimeState.Unsupported
                            ? Runtime.Detail
                            : $"PellaRo couldn't check its browser engine: {Runtime.Detail}";
                return;
            }

            try
            {
                var profile = BrowserProfile.Persistent(_services.BrowserStorage,
                    _services.Settings.BrowserProfile);
                _session = await _services.BrowserEngine.CreateSessionAsync(profile, new BrowserSessionOptions
                {
                    HomeUrl = _services.Settings.BrowserHomeUrl,
                    SearchTemplate = _services.Settings.BrowserSearchTemplate,
                });
            }
            catch (Exception e)
            {
                // A failed session start is shown as a message, not rethrown, and leaves the page
                // in the same inert state as a missing runtime.
                RuntimeMessage = $"PellaRo couldn't start: {e.Message}";
                return;
            }

            _session.TabAdded += (_, t) =>
            {
                // The Find check stops a tab from getting two view models if TabAdded fires for a
                // tab that already has one.
                if (Find(t) is null) Tabs.Add(new BrowserTabViewModel(t, this));
            };
            _session.TabRemoved += (_, t) =>
            {
                if (Find(t) is { } vm) RemoveTabVm(vm);
            };
            _session.PopupOpened += (_, e) =>
                SelectedTab = Tabs.FirstOrDefault(x => x.Tab.Id == e.NewTabId) ?? SelectedTab;
            _session.DownloadChanged += (_, e) => OnDownload(e);
            _session.NavigationBlocked += (_, e) => Notice = e.Verdict == NavigationVerdict.DeniedProtocol
                ? e.Reason + " Opening other apps from PellaRo isn't enabled yet."
                : e.Reason;

            IsReady = true;
            // IsReady is set before the first tab opens, so the page counts as ready even if that
            // tab fails and only a notice is shown.
            await NewTabAsync();
        }
        finally
        {
            // Runs on every exit path, including the early returns, so IsStarting never stays
            // true.
            IsStarting = false;
        }
    }

    /// <summary>Match the view model to the tab it represents.</summary>
    private BrowserTabViewModel? Find(IBrowserTab t) => Tabs.FirstOrDefault(x => x.Tab.Id == t.Id);

    /// <summary>
    /// Selection moves to the tab now at the removed index, or the last one. With A, B, C and C
    /// selected at index 2, removing C leaves two tabs, Clamp(2, 0, 1) is 1, and B is selected.
    /// </summary>
    private void RemoveTabVm(BrowserTabViewModel vm)
    {
        var index = Tabs.IndexOf(vm);
        Tabs.Remove(vm);
        if (ReferenceEquals(SelectedTab, vm))
            SelectedTab = Tabs.Count == 0 ? null : Tabs[Math.Clamp(index, 0, Tabs.Count - 1)];
    }

    internal void TabUpdated(BrowserTabViewModel tab)
    {
        // Only the selected tab may overwrite the address bar, so background tabs loading pages
        // don't change it.
        if (ReferenceEquals(tab, SelectedTab)) Address = tab.Url;
    }

    [RelayCommand]
    public async Task NewTabAsync()
    {
        if (_session is null) return;
        // If the new tab has no view model in Tabs yet, Find returns null and the selection is
        // cleared.
        try { SelectedTab = Find(await _session.NewTabAsync(_services.Settings.BrowserHomeUrl)); }
        catch (Exception e) { Notice = $"Couldn't open a tab: {e.Message}"; }
    }

    [RelayCommand]
    public async Task CloseTabAsync(BrowserTabViewModel tab)
    {
        _session?.CloseTab(tab.Tab);
        // Tabs is checked after CloseTab, so closing the last tab opens a fresh home tab.
        if (Tabs.Count == 0) await NewTabAsync();
    }

    [RelayCommand]
    public void Back() => SelectedTab?.Tab.GoBack();

    [RelayCommand]
    public void Forward() => SelectedTab?.Tab.GoForward();

    [RelayCommand]
    public void Reload() => SelectedTab?.Tab.Reload();

    [RelayCommand]
    public void Home() => SelectedTab?.Tab.GoHome();

    [RelayCommand]
    public void ToggleDownloads() => ShowDownloads = !ShowDownloads;

    [RelayCommand]
    public void DismissNotice() => Notice = null;

    [RelayCommand]
    public void AskAi() => AskAiRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    public void Go()
    {
        // Clears any old notice first, so a blocked navigation raised by this Navigate call is the
        // one shown.
        Notice = null;
        if (!string.IsNullOrWhiteSpace(Address)) SelectedTab?.Tab.Navigate(Address);
    }

    private void OnDownload(DownloadEvent e)
    {
        // Download rows are keyed by ResultPath. A new path is inserted at the top, and later
        // events for the same path update that row.
        var item = Downloads.FirstOrDefault(d => d.Path == e.ResultPath);
        if (item is null) Downloads.Insert(0, item = new(e.ResultPath, e.FileName));
        item.Update(e);
        // Files that can run programs get a warning while they download.
        if (e.Decision == DownloadDecision.NeedsOpenWarning && e.State == "inprogress")
            Notice = $"{e.FileName}: this kind of file can run programs. Only open it if you trust where it came from.";
        // Every download event opens the downloads panel, even if the user closed it.
        ShowDownloads = true;
    }

    public async ValueTask DisposeAsync()
    {
        Content = null;
        // Content is cleared before the session is disposed. _init is kept, so a later
        // ActivateAsync does not build a new session.
        if (_session is not null) await _session.DisposeAsync();
        _session = null;
    }

    /// <summary>Shows the selected tab's view and address.</summary>
    partial void OnSelectedTabChanged(BrowserTabViewModel? value)
    {
        // A fresh view is requested from the session on each selection change.
        Content = value is null || _session is null ? null : _session.CreateView(value.Tab);
        Address = value?.Url ?? "";
    }
}

/// <summary>One tab in the strip: a title, a URL, and whether it's busy.</summary>
public sealed partial class BrowserTabViewModel : ObservableObject
{
    private readonly BrowserViewModel _owner;

    [ObservableProperty] private string title = "New Tab";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSecure))] private string url = "";
    [ObservableProperty] private bool isLoading;

    public bool IsSecure => Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    public BrowserTabViewModel(IBrowserTab tab, BrowserViewModel owner)
    {
        Tab = tab;
        _owner = owner;
        // Subscribes before the first Refresh, so the view model starts from the tab's current
        // state and then follows its changes.
        tab.Changed += (_, _) => Refresh();
        Refresh();
    }

    public IBrowserTab Tab { get; }

    [RelayCommand]
    private Task Close() => _owner.CloseTabAsync(this);

    private void Refresh()
    {
        // A blank or whitespace title shows as "New Tab".
        Title = string.IsNullOrWhiteSpace(Tab.Title) ? "New Tab" : Tab.Title;
        Url = Tab.Url;
        IsLoading = Tab.IsLoading;
        // Tells the owner after every refresh, so the address bar follows the selected tab's URL.
        _owner.TabUpdated(this);
    }
}
