/*
 * Backs the social page by mirroring the signed-in account's social data into observable
 * collections the view binds to. RefreshAsync loads your profile, then LoadFriendsAsync rebuilds
 * friends, requests and invites, then the blocked list, and most commands reload through
 * LoadFriendsAsync once their API call finishes. Every command runs inside Run, which keeps a
 * shared busy count and routes API errors to the page or chat message. SelectedFriend drives the
 * chat: setting it clears Messages and loads that conversation, and later loads append only newer
 * messages. RunBackgroundAsync repeatedly calls TickAsync for presence and chat polling, and
 * SignOffAsync marks you offline at the end.
 */
using System.Collections.ObjectModel;
using TaltaTia.Contracts;
using TaltaTia.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TaltaTia.Desktop.ViewModels;

// The social hub: your friend code and display name, the friends list (presence plus
// what you're playing), requests in both directions, game invites, blocks, and per-friend
// DM chat. Everything here goes through the signed-in account; nothing is local.
//
// Presence is only useful while online, so a background loop signs you in as "online"
// and clears it back on close.
public sealed partial class FriendsViewModel : ViewModelBase
{
    private readonly AppServices _services;
    private readonly Action _openProfile;

    // Starting a friend's game needs the library and the running-game state, which live
    // outside the account. The shell wires this; the standalone /friends page doesn't,
    // and invites there are still declined or ignored.
    private readonly Func<Guid, Guid, Task<string>>? _joinGame;
    /// <summary>
    /// Set by ActivateAsync and cleared by Deactivate; only RunBackgroundAsync reads it, to decide
    /// whether an open chat gets polled.
    /// </summary>
    private bool _pageVisible;

    // A newer refresh supersedes an older one.
    private int _friendsGeneration;

    // Set while the server's value is loaded, so that doesn't get sent back as a change.
    private bool _settingAppearOffline;
    /// <summary>
    /// Count of Run calls still in flight; IsBusy is derived from it, so overlapping actions keep
    /// the page busy until the last one ends.
    /// </summary>
    private int _busy;

    /// <summary>
    /// Reconciled in place by LoadFriendsAsync, so each friend keeps the same item object across
    /// refreshes, matched by UserId.
    /// </summary>
    public ObservableCollection<FriendItemViewModel> Friends { get; } = new();
    public ObservableCollection<FriendRequestItemViewModel> Incoming { get; } = new();
    public ObservableCollection<FriendRequestItemViewModel> Outgoing { get; } = new();
    public ObservableCollection<GameInviteItemViewModel> GameInvites { get; } = new();
    public ObservableCollection<BlockedPlayerDto> Blocked { get; } = new();
    /// <summary>
    /// Holds only the selected friend's conversation in ascending Id order; LoadChatAsync uses the
    /// last Id as the cursor for the next fetch.
    /// </summary>
    public ObservableCollection<ChatLineViewModel> Messages { get; } = new();

    /// <summary>
    /// Not an observable property of its own; the SessionChanged handler raises change
    /// notifications for it and the properties built on it.
    /// </summary>
    public bool IsSignedIn => _services.Api.IsSignedIn;

    [ObservableProperty] private bool _hasGameInvites;

    [ObservableProperty] private bool _isLoaded;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowMain), nameof(ShowNeedsName))]
    private bool _needsName;

    public bool ShowMain => IsSignedIn && !NeedsName;
    public bool ShowNeedsName => IsSignedIn && NeedsName;

    [ObservableProperty] private string _friendCode = "";
    [ObservableProperty] private string _myName = "";
    [ObservableProperty] private bool _appearOffline;
    [ObservableProperty] private string _addCode = "";
    // Top-of-page feedback and the per-chat variant; separate so a failure while someone
    // is mid-sentence isn't painted over the social list above.
    [ObservableProperty] private string? _message;
    [ObservableProperty] private string _draft = "";
    [ObservableProperty] private string? _chatMessage;

    [ObservableProperty] private bool _hasIncoming;
    [ObservableProperty] private bool _hasOutgoing;
    [ObservableProperty] private bool _hasBlocked;
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private bool _isConfirmingBlock;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasChat), nameof(ChatTitle), nameof(ChatStatus))]
    private FriendItemViewModel? _selectedFriend;

    public bool HasChat => SelectedFriend is not null;
    public string ChatTitle => SelectedFriend?.DisplayName ?? "";
    public string ChatStatus => SelectedFriend?.StatusText ?? "";

    // Presence is refreshed this often. Settable so a test can run the loop without a
    // second of real waiting.
    public TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromSeconds(30);

    // New messages only ride along with a poll, so the chat tab has to poll; this is as
    // quick as "text-like" feels, not a chatty network load (the request is a few hundred
    // bytes and only runs while that page is actually open).
    public TimeSpan ChatPollInterval { get; set; } = TimeSpan.FromSeconds(4);

    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasNotice))] private string? _noticeText;
    public bool HasNotice => NoticeText is not null;

    // Where your own game is running, if anywhere: heartbeats say "in-game" then.
    public Func<Guid?> RunningGame { get; set; }

    public FriendsViewModel(AppServices services, Action openProfile, Func<Guid, Guid, Task<string>>? joinGame = null)
    {
        _services = services;
        _openProfile = openProfile;
        _joinGame = joinGame;
        // Default source: the first install reported as running, or null when none is, which makes
        // heartbeats report plain "online".
        RunningGame = () => services.Installs.List().FirstOrDefault(services.Installs.IsRunning)?.GameId;

        services.Api.SessionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(IsSignedIn));
            OnPropertyChanged(nameof(ShowMain));
            OnPropertyChanged(nameof(ShowNeedsName));
            // Signing out wipes every list and the open chat so nothing from the previous account
            // stays on screen.
            if (!services.Api.IsSignedIn) Clear();
        };
    }

    // Both the Social tab and the standalone page land here; the flag only decides whether
    // the heartbeat keeps the chat fresh.
    public override async Task ActivateAsync()
    {
        _pageVisible = true;
        // Signed out, activation only marks the page visible; data loads on a later activation or
        // refresh.
        if (IsSignedIn) await RefreshAsync();
    }

    public void Deactivate() => _pageVisible = false;

    [RelayCommand]
    public void OpenProfile() => _openProfile();

    [RelayCommand]
    public async Task RefreshAsync()
    {
        if (!IsSignedIn) return;
        await Run(async () =>
        {
            var me = await _services.Api.GetSocialMeAsync();
            FriendCode = me.FriendCode;
            MyName = me.DisplayName;
            NeedsName = !me.NameChosen;
            // AppearOffline's change hook checks this flag, so loading the server's value does not
            // send it straight back as a new setting.
            _settingAppearOffline = true;
            AppearOffline = me.AppearOffline;
            _settingAppearOffline = false;

            // Friends load before the blocked list, and IsLoaded turns true only once both
            // succeed; a failure leaves it as it was.
            await LoadFriendsAsync();
            var blocked = await _services.Api.GetBlockedAsync();
            Blocked.Clear();
            foreach (var b in blocked) Blocked.Add(b);
            HasBlocked = Blocked.Count > 0;
            IsLoaded = true;
        });
    }

    // Always the full set: requests too, so everyone you're waiting on still shows up.
    private async Task LoadFriendsAsync()
    {
        // Each call takes a new number before awaiting; if another load started meanwhile, this
        // reply is dropped. For example, a tick takes 5, an accept takes 6, and 5's slower reply
        // is then ignored.
        var generation = ++_friendsGeneration;
        var dto = await _services.Api.GetFriendsAsync();
        if (generation != _friendsGeneration) return;

        var existing = Friends.ToDictionary(f => f.UserId);
        var keep = new HashSet<Guid>(dto.Friends.Select(f => f.UserId));
        foreach (var gone in Friends.Where(f => !keep.Contains(f.UserId)).ToList())
        {
            Friends.Remove(gone);
            // Dropping the friend whose chat is open also closes that chat, which clears Messages.
            if (ReferenceEquals(SelectedFriend, gone)) CloseChat();
        }
        // Reorder to the server's order (online first) while keeping the same per-friend
        // objects, so typing in an open chat isn't interrupted by a presence refresh.
        for (var i = 0; i < dto.Friends.Count; i++)
        {
            var next = dto.Friends[i];
            var item = existing.GetValueOrDefault(next.UserId) ?? new FriendItemViewModel(next.UserId);
            // The second argument tells the item whether its chat is the open one.
            item.Update(next, SelectedFriend?.UserId == next.UserId);
            var at = Friends.IndexOf(item);
            // Positions before i already match the server order, so inserting or moving to i puts
            // the item in place. With server order [B, A] and a list [A, B], B moves from 1 to 0
            // and A is then already at 1.
            if (at < 0) Friends.Insert(Math.Min(i, Friends.Count), item);
            else if (at != i) Friends.Move(at, Math.Min(i, Friends.Count - 1));
        }

        // Requests and invites are rebuilt from scratch each time rather than reconciled like
        // friends.
        Incoming.Clear();
        Outgoing.Clear();
        foreach (var r in dto.Requests)
        {
            (r.Incoming ? Incoming : Outgoing).Add(new FriendRequestItemViewModel(r));
        }

        GameInvites.Clear();
        // A missing invite list counts as empty.
        foreach (var i in dto.GameInvites ?? [])
        {
            GameInvites.Add(new GameInviteItemViewModel(i));
        }
        HasGameInvites = GameInvites.Count > 0;

        HasIncoming = Incoming.Count > 0;
        HasOutgoing = Outgoing.Count > 0;
        // Game invites and blocked players do not count toward the empty state.
        IsEmpty = Friends.Count == 0 && Incoming.Count == 0 && Outgoing.Count == 0;
        // The selected item can be the same object with a new status, so ChatStatus is raised by
        // hand; SelectedFriend itself does not change.
        OnPropertyChanged(nameof(ChatStatus));
        UpdateNotice();
    }

    // What the Profile tab shortcut shows when something's waiting.
    private void UpdateNotice()
    {
        // Joins whichever parts apply: one invite, two requests and one unread message give
        // "{name} invites you to play {game}, 2 friend requests, 1 unread message"; with nothing
        // waiting the notice is null.
        var requests = Incoming.Count;
        var unread = Friends.Sum(f => f.Unread);
        var parts = new List<string>();
        if (GameInvites.Count > 0)
            parts.Add(GameInvites.Count == 1
                ? $"{GameInvites[0].FromName} invites you to play {GameInvites[0].GameTitle}"
                : $"{GameInvites.Count} game invites");
        if (requests > 0) parts.Add(requests == 1 ? "1 friend request" : $"{requests} friend requests");
        if (unread > 0) parts.Add(unread == 1 ? "1 unread message" : $"{unread} unread messages");
        NoticeText = parts.Count == 0 ? null : string.Join(", ", parts);
    }

    [RelayCommand]
    public async Task AddFriendAsync()
    {
        // Taken before Run so the code checked and sent is the one typed when the command fired;
        // the check only rejects it, and the code goes out as typed.
        var code = AddCode;
        await Run(async () =>
        {
            if (SocialRules.NormalizeFriendCode(code) is null)
            {
                Message = "A friend code looks like ABCDE-23456.";
                return;
            }
            var result = await _services.Api.SendFriendRequestAsync(code);
            // The input is cleared only after the server takes the request; on an error the typed
            // code stays for another try.
            AddCode = "";
            Message = result.Accepted
                ? $"You're friends now."
                : $"Friend request sent to {result.Request.DisplayName}.";
            await LoadFriendsAsync();
        });
    }

    [RelayCommand]
    public Task JoinInviteAsync(GameInviteItemViewModel i) => Run(async () =>
    {
        // Without a join callback the command does nothing, and Run has already cleared the page
        // message.
        if (_joinGame is null) return;
        var note = await _joinGame(i.GameId, i.Id);
        // A note from the join callback replaces the default starting text.
        Message = note ?? $"Starting {i.GameTitle} to join {i.FromName}.";
    });

    [RelayCommand]
    public Task DeclineInviteAsync(GameInviteItemViewModel i) => Run(async () =>
    {
        await _services.Api.DeclineGameInviteAsync(i.Id);
        await LoadFriendsAsync();
    });

    [RelayCommand]
    public Task AcceptAsync(FriendRequestItemViewModel r) => Run(async () =>
    {
        await _services.Api.AcceptFriendRequestAsync(r.Id);
        Message = $"You and {r.DisplayName} are friends now.";
        await LoadFriendsAsync();
    });

    [RelayCommand]
    public Task DeclineAsync(FriendRequestItemViewModel r) => Run(async () =>
    {
        await _services.Api.DeleteFriendRequestAsync(r.Id);
        Message = r.Incoming ? $"Declined {r.DisplayName}'s request." : $"Cancelled your request to {r.DisplayName}.";
        await LoadFriendsAsync();
    });

    [RelayCommand]
    public Task NewFriendCodeAsync() => Run(async () =>
    {
        // Only the code changes locally; the friends list is not reloaded.
        var me = await _services.Api.NewFriendCodeAsync();
        FriendCode = me.FriendCode;
        Message = "New friend code. The old one no longer works; friends you already have stay.";
    });

    [RelayCommand]
    public void CloseChat() => SelectedFriend = null;

    // Opens a friend's chat from the keyboard: selecting them loads the conversation; when they
    // are already selected, only the messages after the last one shown are fetched.
    public Task OpenAsync(FriendItemViewModel f)
    {
        if (!ReferenceEquals(SelectedFriend, f))
        {
            SelectedFriend = f;
            return Task.CompletedTask;
        }
        return Run(() => LoadChatAsync(f, full: false), chat: true);
    }

    [RelayCommand]
    public async Task SendAsync()
    {
        // Friend and text are captured before any await so a chat switch during the send can be
        // detected afterwards.
        var friend = SelectedFriend;
        var text = Draft;
        if (friend is null || string.IsNullOrWhiteSpace(text)) return;
        await Run(async () =>
        {
            var sent = await _services.Api.SendMessageAsync(friend.UserId, text);
            // If another chat was opened meanwhile, its draft and messages are left alone.
            if (!ReferenceEquals(SelectedFriend, friend)) return;
            Draft = "";
            // A poll may have already appended this message, so it is added only if its Id is not
            // present yet.
            if (Messages.All(m => m.Id != sent.Id))
                Messages.Add(new ChatLineViewModel(sent, true, MyName));
        }, chat: true);
    }

    private async Task LoadChatAsync(FriendItemViewModel friend, bool full)
    {
        // A full load asks without a cursor; otherwise it asks only for messages after the last
        // one drawn, for example after Id 120.
        long? after = full || Messages.Count == 0 ? null : Messages[^1].Id;
        var msgs = await _services.Api.GetMessagesAsync(friend.UserId, after);
        // The reply is discarded if the user switched or closed the chat while it was in flight.
        if (!ReferenceEquals(SelectedFriend, friend)) return;

        foreach (var m in msgs)
        {
            if (Messages.Count > 0 && m.Id <= Messages[^1].Id) continue; // raced a later load
            Messages.Add(new ChatLineViewModel(m, m.FromUserId != friend.UserId,
                m.FromUserId == friend.UserId ? friend.DisplayName : MyName));
        }
        // Only ack what we drew: a message that arrived after this request keeps its
        // unread dot until we actually get to it, and the fresh fetch picks it up.
        if (Messages.Count > 0 && (friend.Unread > 0 || msgs.Count > 0))
        {
            // The read mark goes to the last drawn Id; when nothing new arrived and the friend had
            // no unread messages, no call is made.
            await _services.Api.MarkReadAsync(friend.UserId, Messages[^1].Id);
            friend.Unread = 0;
            UpdateNotice();
        }
    }

    [RelayCommand]
    public Task RemoveFriendAsync(FriendItemViewModel f) => Run(async () =>
    {
        await _services.Api.RemoveFriendAsync(f.UserId);
        Message = $"Removed {f.DisplayName} from your friends.";
        await LoadFriendsAsync();
    });

    [RelayCommand]
    public void AskBlock() => IsConfirmingBlock = true;

    [RelayCommand]
    public void CancelBlock() => IsConfirmingBlock = false;

    [RelayCommand]
    public Task BlockSelectedAsync()
    {
        var f = SelectedFriend;
        if (f is null) return Task.CompletedTask;
        return Run(async () =>
        {
            await _services.Api.BlockAsync(f.UserId);
            // Closing the chat before the refresh means the blocked friend's conversation is gone
            // even if the refresh fails.
            CloseChat();
            // Blocking ends any friendship, so reload to drop them from the list too. The message
            // comes after the reload, whose own Run clears it when it starts.
            await RefreshAsync();
            Message = $"Blocked {f.DisplayName}. They can't message you or send requests, and their posts are hidden from you.";
        });
    }

    [RelayCommand]
    public Task UnblockAsync(BlockedPlayerDto b) => Run(async () =>
    {
        await _services.Api.UnblockAsync(b.UserId);
        await RefreshAsync();
        Message = $"Unblocked {b.DisplayName}.";
    });

    partial void OnAppearOfflineChanged(bool value)
    {
        if (_settingAppearOffline || !IsSignedIn) return;
        // Fire-and-forget: a failure shows as the page message, and the toggle keeps the value the
        // user set.
        _ = Run(async () =>
        {
            await _services.Api.SetAppearOfflineAsync(value);
            Message = value
                ? "Friends now see you as offline."
                : "Friends can see when you're online again.";
        });
    }

    partial void OnSelectedFriendChanged(FriendItemViewModel? value)
    {
        // Any change, including closing, resets the chat surface; only a non-null selection starts
        // a full load, reported on the chat message.
        Messages.Clear();
        ChatMessage = null;
        Draft = "";
        IsConfirmingBlock = false;
        if (value is not null)
        {
            _ = Run(() => LoadChatAsync(value, full: true), chat: true);
        }
    }

    // One heartbeat's worth of social work: refresh our presence (only when asked) and,
    // if a chat is open, the conversation.
    public async Task TickAsync(CancellationToken ct = default, bool heartbeat = true)
    {
        // Signed out, a tick does nothing, so presence and polling stop as soon as the session
        // ends.
        if (!IsSignedIn) return;
        try
        {
            if (heartbeat)
            {
                var running = RunningGame();
                // A running game sends "in-game" with its id; otherwise "online" with no game.
                await _services.Api.SetPresenceAsync(running is null ? "online" : "in-game", running, ct);
                // Presence changes what the list shows; the server's order has presence
                // first, so the page follows.
                await LoadFriendsAsync();
            }
            var open = SelectedFriend;
            // Runs on chat-only ticks as well, fetching just the messages after the last one
            // shown.
            if (open is not null) await LoadChatAsync(open, full: false);
        }
        catch (ApiException)
        {
            // A missed heartbeat isn't worth interrupting anything; the next one recovers.
        }
    }

    // The shell owns this Task for as long as the account is signed in.
    public async Task RunBackgroundAsync(CancellationToken ct)
    {
        // Starting at the minimum time makes the first pass a heartbeat straight away.
        var last = DateTime.MinValue;
        while (!ct.IsCancellationRequested)
        {
            // With a 30-second heartbeat and an open visible chat, the loop ticks every 4 seconds
            // and includes presence only once 30 seconds have passed; otherwise it wakes every 2
            // seconds and ticks only when a heartbeat is due.
            var chatting = _pageVisible && SelectedFriend is not null;
            var due = DateTime.UtcNow - last >= HeartbeatInterval;
            if (due) last = DateTime.UtcNow;
            if (due || chatting) await TickAsync(ct, heartbeat: due);

            try
            {
                await Task.Delay(chatting ? ChatPollInterval : TimeSpan.FromSeconds(2), ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the wait ends the loop quietly.
                break;
            }
        }
    }

    // Last thing before you sign out or the window closes: stop showing as online now
    // rather than hours later. Never throws, and never blocks shutdown for more than a
    // moment.
    public async Task SignOffAsync()
    {
        if (!IsSignedIn) return;
        // The offline call is cut off after two seconds, and a timeout or API error is swallowed.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try
        {
            await _services.Api.SetPresenceAsync("offline", null, cts.Token);
        }
        catch (Exception ex) when (ex is ApiException or OperationCanceledException)
        {
        }
    }

    private void Clear()
    {
        // Clearing the selection first lets its change hook reset the draft, chat message and
        // block prompt as well.
        SelectedFriend = null;
        Friends.Clear();
        Incoming.Clear();
        Outgoing.Clear();
        Blocked.Clear();
        Messages.Clear();
        GameInvites.Clear();
        HasIncoming = HasOutgoing = HasBlocked = HasGameInvites = false;
        IsLoaded = false;
        FriendCode = "";
        NoticeText = null;
    }

    [ObservableProperty] private bool _isBusy;

    // IsBusy stays true while any action runs. Failures land on whichever surface the
    // command writes to: the page message or the chat message.
    private async Task Run(Func<Task> action, bool chat = false)
    {
        // A nested Run, such as RefreshAsync inside a block or unblock, raises the count again, so
        // IsBusy stays true across both.
        _busy++;
        IsBusy = true;
        // Only the surface this action reports to is cleared, so a chat action leaves the page
        // message in place and the other way round.
        if (chat) ChatMessage = null; else Message = null;
        try
        {
            await action();
        }
        catch (ApiException e)
        {
            // A conflict whose text mentions the display name switches the page to the name
            // prompt, since NeedsName drives ShowMain and ShowNeedsName.
            if (e.Status == System.Net.HttpStatusCode.Conflict && e.Message.Contains("display name"))
                NeedsName = true;
            if (chat) ChatMessage = e.Message; else Message = e.Message;
        }
        finally
        {
            // Only exceptions other than ApiException escape, after the count has still been
            // lowered here.
            IsBusy = --_busy > 0;
        }
    }
}
