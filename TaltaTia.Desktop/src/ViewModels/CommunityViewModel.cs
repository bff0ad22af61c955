/*
 * Drives a community screen from one view model, where the View string switches among the hub
 * list, one hub's threads and one page of a thread. Commands call the Api service inside Run,
 * which counts overlapping calls for IsBusy and turns ApiException into Message text. Setting Hub
 * or Thread raises change notifications for the properties derived from it, and setting Thread
 * also rebuilds Posts. Edits and moderation actions call the server and then reload the current
 * thread page or hub instead of patching local lists.
 */
using System.Collections.ObjectModel;
using TaltaTia.Contracts;
using TaltaTia.Desktop.Services;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TaltaTia.Desktop.ViewModels;

/// <summary>Browse game communities and manage your threads.</summary>
public sealed partial class CommunityViewModel : ViewModelBase
{
    private readonly AppServices _services;
    private readonly Action _openProfile;
    /// <summary>
    /// Counts Run calls still in progress. IsBusy drops only when this returns to zero, so a nested
    /// Run, such as the reload inside Moderate, does not clear the flag while the outer call is
    /// still working.
    /// </summary>
    private int _busy;

    public CommunityViewModel(AppServices services, Action openProfile)
    {
        _services = services;
        _openProfile = openProfile;
        // Re-raises IsSignedIn on every session change. The lambda captures this instance, so the
        // Api holds a reference to it for as long as the subscription lasts.
        services.Api.SessionChanged += (_, _) => OnPropertyChanged(nameof(IsSignedIn));
    }

    public bool IsSignedIn => _services.Api.IsSignedIn;

    /// <summary>Which pane is showing: hubs, a hub, or a thread.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHubs), nameof(IsHub), nameof(IsThread))]
    public partial string View { get; set; } = "hubs";

    /// <summary>
    /// These exact strings are the only recognised views. Any other value leaves all three flags
    /// false.
    /// </summary>
    public bool IsHubs => View == "hubs";
    public bool IsHub => View == "hub";
    public bool IsThread => View == "thread";

    [ObservableProperty] public partial string? Message { get; set; }
    [ObservableProperty] public partial bool IsBusy { get; set; }
    /// <summary>
    /// Set only by Run, on a 409 conflict whose message mentions a display name. Nothing in this
    /// class resets it.
    /// </summary>
    [ObservableProperty] public partial bool NeedsName { get; set; }

    /// <summary>Search text for the hub list.</summary>
    [ObservableProperty] public partial string Search { get; set; } = "";

    public ObservableCollection<HubSummaryDto> Hubs { get; } = [];
    [ObservableProperty] public partial bool NoHubs { get; set; }

    [ObservableProperty]
    public partial HubDto? Hub { get; set; }

    public ObservableCollection<ThreadSummaryDto> Threads { get; } = [];
    [ObservableProperty] public partial bool NoThreads { get; set; }

    [ObservableProperty] public partial bool IsComposing { get; set; }
    [ObservableProperty] public partial string NewTitle { get; set; } = "";
    [ObservableProperty] public partial string NewBody { get; set; } = "";

    public ObservableCollection<ReportDto> Reports { get; } = [];
    public ObservableCollection<BanDto> Bans { get; } = [];
    [ObservableProperty] public partial bool HasReports { get; set; }
    [ObservableProperty] public partial bool HasBans { get; set; }

    public string HubTitle => Hub?.Title ?? "";
    public bool CanModerate => Hub?.CanModerate ?? false;
    /// <summary>
    /// False both when no hub is loaded and when the hub reports the user as banned.
    /// </summary>
    public bool CanPost => Hub is { Banned: false };
    public bool IsBanned => Hub?.Banned ?? false;

    /// <summary>The open thread; null while a hub is being listed.</summary>
    [ObservableProperty]
    public partial ThreadDto? Thread { get; set; }

    public ObservableCollection<PostItemViewModel> Posts { get; } = [];

    [ObservableProperty] public partial string ReplyText { get; set; } = "";

    public string ThreadTitle => Thread?.Title ?? "";
    public bool CanReply => Thread?.CanReply ?? false;
    public bool ThreadCanModerate => Thread?.CanModerate ?? false;
    public bool ShowLockedNote => Thread is { Locked: true };
    public string PinText => Thread?.Pinned == true ? "Unpin" : "Pin";
    public string LockText => Thread?.Locked == true ? "Unlock" : "Lock";
    public string RemoveText => Thread?.Removed == true ? "Restore" : "Remove discussion";
    /// <summary>
    /// Empty for single-page threads. For example, Page 2 with Pages 3 gives "Page 2 of 3".
    /// </summary>
    public string PageText => Thread is { Pages: > 1 and var p } ? $"Page {Thread.Page} of {p}" : "";
    public bool HasPrevPage => Thread is { Page: > 1 };
    /// <summary>
    /// False with no thread. On page 3 of 3, 3 &lt; 3 is false, so there is no next page.
    /// </summary>
    public bool HasNextPage => Thread is { } t && t.Page < t.Pages;

    partial void OnThreadChanged(ThreadDto? value)
    {
        OnPropertyChanged(nameof(ThreadTitle));
        OnPropertyChanged(nameof(CanReply));
        OnPropertyChanged(nameof(ThreadCanModerate));
        OnPropertyChanged(nameof(ShowLockedNote));
        OnPropertyChanged(nameof(PinText));
        OnPropertyChanged(nameof(LockText));
        OnPropertyChanged(nameof(RemoveText));
        OnPropertyChanged(nameof(PageText));
        OnPropertyChanged(nameof(HasPrevPage));
        OnPropertyChanged(nameof(HasNextPage));

        // Rows are always rebuilt from scratch. The opening post is added only on page 1, so later
        // pages list replies only, and every row gets the thread's CanModerate.
        Posts.Clear();
        if (value is null) return;
        if (value.Page == 1)
            Posts.Add(new PostItemViewModel(value.Opening, value.CanModerate, opening: true));
        foreach (var reply in value.Replies)
            Posts.Add(new PostItemViewModel(reply, value.CanModerate, opening: false));
    }

    partial void OnHubChanged(HubDto? value)
    {
        OnPropertyChanged(nameof(HubTitle));
        OnPropertyChanged(nameof(CanModerate));
        OnPropertyChanged(nameof(CanPost));
        OnPropertyChanged(nameof(IsBanned));
    }

    /// <summary>
    /// Loads hubs only when signed in and on the hub list. Returning to a hub or thread pane keeps
    /// what is already loaded.
    /// </summary>
    public override Task ActivateAsync()
        => IsSignedIn && IsHubs ? LoadHubsAsync() : Task.CompletedTask;

    // ---- actions ----

    [RelayCommand]
    public void OpenProfile() => _openProfile();

    [RelayCommand]
    public Task LoadHubsAsync() => Run(async () =>
    {
        // Search is sent as typed, including when it is empty.
        var list = await _services.Api.GetHubsAsync(Search);
        Hubs.Clear();
        foreach (var h in list) Hubs.Add(h);
        NoHubs = Hubs.Count == 0;
    });

    [RelayCommand]
    public Task OpenHubAsync(HubSummaryDto h) => OpenHubByIdAsync(h.GameId);

    /// <summary>
    /// Enter or a double-tap on the hub list opens the hub when a search has narrowed the list to
    /// one; the hub and thread panes keep Enter for their text boxes.
    /// </summary>
    public void ActivateSelected()
    {
        if (IsHubs && Hubs.Count == 1) _ = OpenHubAsync(Hubs[0]);
    }

    public Task OpenHubByIdAsync(Guid gameId) => Run(async () =>
    {
        await LoadHubAsync(gameId);
        // The pane switches only after the load succeeds. If it throws an ApiException, Run
        // reports it and the previous pane stays.
        View = "hub";
    });

    private async Task LoadHubAsync(Guid gameId)
    {
        var hub = await _services.Api.GetHubAsync(gameId);
        // Assigning Hub fires OnHubChanged before the thread, report and ban lists below are
        // refilled.
        Hub = hub;

        Threads.Clear();
        foreach (var t in Hub.Threads) Threads.Add(t);
        NoThreads = Threads.Count == 0;

        Reports.Clear();
        Bans.Clear();
        // Reports and bans are fetched, one after the other, only for moderators. Otherwise both
        // lists stay empty and HasReports and HasBans become false.
        if (Hub.CanModerate)
        {
            foreach (var r in await _services.Api.GetReportsAsync(gameId)) Reports.Add(r);
            foreach (var b in await _services.Api.GetBansAsync(gameId)) Bans.Add(b);
        }
        HasReports = Reports.Count > 0;
        HasBans = Bans.Count > 0;
    }

    [RelayCommand]
    public void BackToHubs()
    {
        View = "hubs";
        Hub = null;
        // The task is discarded, so an ApiException reaches the user only through Message via Run.
        // Thread is left as it was.
        _ = LoadHubsAsync();
    }

    [RelayCommand]
    public Task BackToHubAsync()
        => Hub is null ? (View = "hubs", LoadHubsAsync()).Item2 : OpenHubByIdAsync(Hub.GameId);

    [RelayCommand]
    public void StartThread() { IsComposing = true; Message = null; }

    [RelayCommand]
    public void CancelThread() { IsComposing = false; NewTitle = NewBody = ""; }

    [RelayCommand]
    public Task PostThreadAsync() => Hub is { } h ? Run(async () =>
    {
        // The returned thread becomes Thread and rebuilds Posts. The draft fields are cleared only
        // after success, so a failed post keeps the text.
        Thread = await _services.Api.NewThreadAsync(h.GameId, NewTitle, NewBody);
        IsComposing = false;
        NewTitle = NewBody = "";
        View = "thread";
    }) : Task.CompletedTask;

    [RelayCommand]
    public Task OpenThreadAsync(ThreadSummaryDto t) => OpenThreadByIdAsync(t.Id, 1);

    public Task OpenThreadByIdAsync(Guid id, int page) => Run(async () =>
    {
        Thread = await _services.Api.GetThreadAsync(id, page);
        View = "thread";
    });

    [RelayCommand]
    public Task NextPageAsync() => Thread is { } t ? OpenThreadByIdAsync(t.Id, t.Page + 1) : Task.CompletedTask;

    [RelayCommand]
    public Task PrevPageAsync() => Thread is { } t ? OpenThreadByIdAsync(t.Id, t.Page - 1) : Task.CompletedTask;

    /// <summary>
    /// Fetches the same page again so edits and moderation show the server's current state.
    /// </summary>
    private Task ReloadThreadAsync()
        => Thread is { } t ? OpenThreadByIdAsync(t.Id, t.Page) : Task.CompletedTask;

    [RelayCommand]
    public Task ReplyAsync() => Thread is { } t ? Run(async () =>
    {
        // The server's updated thread replaces Thread. ReplyText is cleared only when the reply
        // succeeds.
        Thread = await _services.Api.ReplyAsync(t.Id, ReplyText);
        ReplyText = "";
    }) : Task.CompletedTask;

    // ---- row actions (these come to the view as per-row menu commands) ----

    [RelayCommand]
    public void EditPost(PostItemViewModel p)
    {
        // Each edit starts from the stored body, which discards any earlier unsaved edit text.
        p.EditText = p.Post.Body;
        p.IsEditing = true;
    }

    [RelayCommand]
    public void CancelEdit(PostItemViewModel p) => p.IsEditing = false;

    [RelayCommand]
    public Task SaveEditAsync(PostItemViewModel p) => Run(async () =>
    {
        await _services.Api.EditPostAsync(p.Post.Id, p.EditText);
        // The reload replaces every row with a new item, so edit mode ends because the row itself
        // is replaced.
        await ReloadThreadAsync();
    });

    [RelayCommand]
    public Task DeletePostAsync(PostItemViewModel p) => Run(async () =>
    {
        await _services.Api.DeletePostAsync(p.Post.Id);
        // Deleting the opening post deletes the whole thread.
        if (p.IsOpening) await BackToHubAsync();
        else await ReloadThreadAsync();
    });

    /// <summary>
    /// The reason is cleared each time a report starts.
    /// </summary>
    [RelayCommand]
    public void StartReport(PostItemViewModel p) { p.ReportReason = ""; p.IsReporting = true; }

    [RelayCommand]
    public void CancelReport(PostItemViewModel p) => p.IsReporting = false;

    [RelayCommand]
    public Task SendReportAsync(PostItemViewModel p) => Run(async () =>
    {
        await _services.Api.ReportPostAsync(p.Post.Id, p.ReportReason);
        p.IsReporting = false;
        // Set after Run has already cleared Message at its start, so the thanks text stays
        // visible.
        Message = "Thanks. The game's moderators will look at it.";
    });

    [RelayCommand]
    public Task TogglePinAsync()
        => Thread is { } t ? Moderate(t.Id, t.Pinned ? "unpin" : "pin") : Task.CompletedTask;

    [RelayCommand]
    public Task ToggleLockAsync()
        => Thread is { } t ? Moderate(t.Id, t.Locked ? "unlock" : "lock") : Task.CompletedTask;

    /// <summary>Removing the opening post removes the discussion.</summary>
    [RelayCommand]
    public Task ToggleRemoveAsync()
        => Thread is { } t ? Moderate(t.Id, t.Removed ? "restore" : "remove") : Task.CompletedTask;

    /// <summary>
    /// The reload is itself a Run nested inside this one, so _busy reaches 2 during it.
    /// </summary>
    private Task Moderate(Guid threadId, string action) => Run(async () =>
    {
        await _services.Api.ModerateThreadAsync(threadId, action);
        await ReloadThreadAsync();
    });

    [RelayCommand]
    public Task ToggleRemovePostAsync(PostItemViewModel p) => Run(async () =>
    {
        // For the opening post, the thread's Removed flag decides between remove and restore, and
        // thread moderation is called. Other rows use their own post's flag.
        if (p.IsOpening && Thread is { } t)
            await _services.Api.ModerateThreadAsync(t.Id, t.Removed ? "restore" : "remove");
        else await _services.Api.ModeratePostAsync(p.Post.Id, p.Post.Removed ? "restore" : "remove");
        await ReloadThreadAsync();
    });

    [RelayCommand]
    public void StartBan(PostItemViewModel p) { p.BanReason = ""; p.IsBanning = true; }

    [RelayCommand]
    public void CancelBan(PostItemViewModel p) => p.IsBanning = false;

    [RelayCommand]
    public Task BanAuthorAsync(PostItemViewModel p) => Thread is { } t ? Run(async () =>
    {
        // Bans use the open thread's GameId, so nothing happens without a thread. No reload
        // follows, so the rows stay as they were.
        await _services.Api.BanAsync(t.GameId, p.Post.AuthorId, p.BanReason);
        p.IsBanning = false;
        Message = $"{p.Post.AuthorName} can no longer post in this game's community.";
    }) : Task.CompletedTask;

    /// <summary>
    /// Always opens page 1, whichever page holds the reported post.
    /// </summary>
    [RelayCommand]
    public Task OpenReportAsync(ReportDto r) => OpenThreadByIdAsync(r.ThreadId, 1);

    [RelayCommand]
    public Task DismissReportAsync(ReportDto r) => Hub is { } h ? Run(async () =>
    {
        await _services.Api.DismissReportAsync(r.Id);
        // Reloading the hub refreshes threads, reports and bans without changing View.
        await LoadHubAsync(h.GameId);
    }) : Task.CompletedTask;

    [RelayCommand]
    public Task UnbanAsync(BanDto b) => Hub is { } h ? Run(async () =>
    {
        await _services.Api.UnbanAsync(h.GameId, b.UserId);
        await LoadHubAsync(h.GameId);
    }) : Task.CompletedTask;

    /// <summary>Runs an action with the busy/status plumbing every community action shares.</summary>
    private async Task Run(Func<Task> action)
    {
        _busy++;
        IsBusy = true;
        // Clearing Message first means any message shown afterwards comes from this action.
        Message = null;
        try
        {
            await action();
        }
        catch (ApiException ex)
        {
            // A 409 whose text mentions a display name also sets NeedsName. In every ApiException
            // case the server's message is shown. Other exception types are not caught here.
            if (ex.Status == System.Net.HttpStatusCode.Conflict && ex.Message.Contains("display name"))
                NeedsName = true;
            Message = ex.Message;
        }
        finally
        {
            // With an outer and a nested call running, _busy is 2. The nested call's finish leaves
            // 1, so IsBusy stays true until the outer call ends.
            if (--_busy <= 0) IsBusy = false;
        }
    }
}
