/*
 * Converts launcher DTOs for invites, friends, friend requests and chat messages into
 * display-ready view models for the social panel. Only the friend row is observable. Its Update
 * copies a fresh FriendDto into observable properties, and the attributes on those fields raise
 * change notifications for the derived IsOnline, IsInGame, StatusText and HasUnread. Request and
 * chat rows fix their text at construction. The invite's When is recomputed on every read but
 * never raises a notification. All relative wording comes from the shared Ago helper.
 */
using TaltaTia.Desktop.Services;
using TaltaTia.Contracts;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TaltaTia.Desktop.ViewModels;

/// <summary>A game invite waiting in the inbox.</summary>
public sealed class GameInviteItemViewModel
{
    /// <summary>
    /// The DTO is kept so that When can measure elapsed time at the moment it is read.
    /// </summary>
    private readonly LauncherGameInviteDto invite;

    public GameInviteItemViewModel(LauncherGameInviteDto dto)
    {
        invite = dto;
        Id = invite.Id;
        GameId = invite.GameId;
        GameTitle = invite.GameTitle;
        FromName = invite.FromName;
    }

    public Guid Id { get; }
    public Guid GameId { get; }
    public string GameTitle { get; }
    public string FromName { get; }
    public string Text => FromName + " invites you to play " + GameTitle;
    public string When => "Sent " + FriendItemViewModel.Ago(invite.CreatedUtc);
}

/// <summary>One row in the friends list.</summary>
public sealed partial class FriendItemViewModel : ObservableObject
{
    public FriendItemViewModel(Guid userId)
    {
        UserId = userId;
    }

    public Guid UserId { get; }

    [ObservableProperty]
    private string displayName = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOnline))]
    [NotifyPropertyChangedFor(nameof(IsInGame))]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private string presence = "offline";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private string? gameTitle;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private string? gameStatus;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private DateTime? lastSeenUtc;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnread))]
    private int unread;

    public bool HasUnread => Unread > 0;

    /// <summary>
    /// Any value other than exactly "offline" counts as online, including "away".
    /// </summary>
    public bool IsOnline => Presence != "offline";

    public bool IsInGame => Presence == "in-game";

    public string Initials => GameCardViewModel.InitialsOf(DisplayName);

    /// <summary>
    /// For example, "in-game" with title "Chess" and status "Turn 3" gives "Playing Chess: Turn 3".
    /// Presence values other than the three listed fall to the offline wording.
    /// </summary>
    public string StatusText => Presence switch
    {
        "in-game" => GameTitle is null
            ? "In a game"
            : "Playing " + GameTitle + (string.IsNullOrEmpty(GameStatus) ? "" : ": " + GameStatus),
        "away" => "Away",
        "online" => "Online",
        _ => LastSeenUtc is { } seen ? "Offline, last seen " + Ago(seen) : "Offline",
    };

    internal void Update(FriendDto d, bool open)
    {
        DisplayName = d.DisplayName;
        Presence = d.Presence;
        GameTitle = d.GameTitle;
        GameStatus = d.GameStatus;
        LastSeenUtc = d.LastSeenUtc;
        // A conversation that is open is, by definition, read. It would be odd to
        // show an unread badge against a window the user is looking at.
        Unread = open ? 0 : d.Unread;
        // Initials has no attribute tying it to DisplayName, so it is raised here by hand after
        // the name may have changed.
        OnPropertyChanged(nameof(Initials));
    }

    /// <summary>
    /// Thresholds are checked in order and truncate down. For example, 90 minutes ago gives
    /// TotalHours 1.5, so "an hour ago". 26 hours gives "yesterday". 40 days gives a local date. A
    /// future time yields a negative span and so "just now".
    /// </summary>
    internal static string Ago(DateTime utc)
    {
        var span = DateTime.UtcNow - utc;
        if (span.TotalMinutes < 2) return "just now";
        if (span.TotalHours < 1) return $"{(int)span.TotalMinutes} minutes ago";
        if (span.TotalDays < 1) return (int)span.TotalHours == 1 ? "an hour ago" : $"{(int)span.TotalHours} hours ago";
        if (span.TotalDays < 30) return (int)span.TotalDays == 1 ? "yesterday" : $"{(int)span.TotalDays} days ago";
        return utc.ToLocalTime().ToString("d MMM yyyy");
    }
}

/// <summary>A pending friend request, either one we sent or one waiting on us.</summary>
public sealed class FriendRequestItemViewModel
{
    public FriendRequestItemViewModel(FriendRequestDto r)
    {
        Id = r.Id;
        DisplayName = r.DisplayName;
        Incoming = r.Incoming;
        // Computed once, so the wording stays as it was when the row was built.
        When = FriendItemViewModel.Ago(r.CreatedUtc);
    }

    public Guid Id { get; }
    public string DisplayName { get; }
    public bool Incoming { get; }
    public string When { get; }
}

/// <summary>One line of a conversation.</summary>
public sealed class ChatLineViewModel
{
    public ChatLineViewModel(ChatMessageDto m, bool mine, string sender)
    {
        Id = m.Id;
        Text = m.Text;
        Mine = mine;
        Sender = sender;
        // Only the local clock time is kept, with no date.
        Time = m.SentUtc.ToLocalTime().ToString("HH:mm");
    }

    public long Id { get; }
    public string Text { get; }
    public bool Mine { get; }
    public string Sender { get; }
    public string Time { get; }
}
