/*
 * STAND-IN server (see Program.cs). Friends by friend code, requests, blocks, presence heartbeats,
 * chat between friends and game invites. Writes need a chosen display name (409 otherwise).
 */
using System.Security.Cryptography;
using TaltaTia.Contracts;

namespace TaltaTia.Server;

public sealed partial class Account
{
    public string? FriendCode { get; set; }
    public bool AppearOffline { get; set; }
    public string PresenceState { get; set; } = PresenceStates.Offline;
    public Guid? PresenceGameId { get; set; }
    public DateTime? LastSeenUtc { get; set; }
}

public sealed record FriendRequest(Guid Id, Guid FromId, Guid ToId, DateTime CreatedUtc);

public sealed record ChatMessage(long Id, Guid FromId, Guid ToId, string Text, DateTime SentUtc);

public sealed partial class Store
{
    /// <summary>Friendships keyed by the pair (smaller id first), with the time they began.</summary>
    public Dictionary<(Guid, Guid), DateTime> Friendships { get; } = [];
    public List<FriendRequest> FriendRequests { get; } = [];
    /// <summary>Who blocked whom, and when.</summary>
    public Dictionary<(Guid Blocker, Guid Blocked), DateTime> Blocks { get; } = [];
    public List<ChatMessage> Messages { get; } = [];
    public long LastMessageId { get; set; }
    /// <summary>The last message id each reader has read from each friend.</summary>
    public Dictionary<(Guid Reader, Guid Friend), long> ReadMarks { get; } = [];
    /// <summary>Invites games send to players (the launcher only lists and declines them).</summary>
    public List<(Guid ToUserId, LauncherGameInviteDto Invite)> GameInvites { get; } = [];

    public static (Guid, Guid) Pair(Guid a, Guid b) => a.CompareTo(b) < 0 ? (a, b) : (b, a);
    public bool AreFriends(Guid a, Guid b) => Friendships.ContainsKey(Pair(a, b));
    public bool Blocked(Guid a, Guid b) => Blocks.ContainsKey((a, b)) || Blocks.ContainsKey((b, a));

    /// <summary>The name other players see: an account's email never shows.</summary>
    public string PublicName(Guid userId)
        => !Accounts.TryGetValue(userId, out var a) ? "Deleted player" : a.NameChosen ? a.DisplayName : "New player";
}

public static class SocialEndpoints
{
    /// <summary>Heartbeats come every 30 seconds; a player silent for longer than this reads as offline.</summary>
    public static readonly TimeSpan PresenceTimeout = TimeSpan.FromMinutes(2);
    public const int MaxMessage = 2000;
    private static readonly string[] States = [PresenceStates.Online, PresenceStates.Away, PresenceStates.InGame, PresenceStates.Offline];

    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<Store>();
        store.Deleted.Add(a => Forget(store, a.Id));
        store.ExportParts.Add(a => ("social.json", new
        {
            Friends = store.Friendships.Where(f => f.Key.Item1 == a.Id || f.Key.Item2 == a.Id)
                .Select(f => new { UserId = Other(f.Key, a.Id), Name = store.PublicName(Other(f.Key, a.Id)), Since = f.Value }),
            Blocked = store.Blocks.Where(b => b.Key.Blocker == a.Id).Select(b => new { UserId = b.Key.Blocked, Since = b.Value }),
            Messages = store.Messages.Where(m => m.FromId == a.Id || m.ToId == a.Id),
        }));

        app.MapAuthed("GET", SocialRoutes.Me, (_, me) => Results.Ok(MeDto(store, me)));
        app.MapAuthed<UpdateSocialSettingsRequest>("PUT", SocialRoutes.Me, (_, me, req) =>
        {
            me.AppearOffline = req.AppearOffline;
            return Results.Ok(MeDto(store, me));
        });
        app.MapAuthed("POST", SocialRoutes.NewFriendCode, (_, me) =>
        {
            me.FriendCode = NewFriendCode(store);
            return Results.Ok(MeDto(store, me));
        });

        app.MapAuthed("GET", SocialRoutes.Friends, (_, me) =>
        {
            var friends = store.Friendships.Where(f => f.Key.Item1 == me.Id || f.Key.Item2 == me.Id)
                .Select(f => FriendDto(store, me, store.Accounts[Other(f.Key, me.Id)], f.Value))
                .OrderBy(f => f.Presence == PresenceStates.Offline).ThenBy(f => f.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
            var requests = store.FriendRequests.Where(r => r.FromId == me.Id || r.ToId == me.Id)
                .Select(r => RequestDto(store, me, r)).OrderByDescending(r => r.CreatedUtc).ToList();
            var invites = store.GameInvites.Where(i => i.ToUserId == me.Id && i.Invite.ExpiresUtc > store.Now).Select(i => i.Invite).ToList();
            return Results.Ok(new FriendsDto(friends, requests, invites));
        });

        app.MapAuthed("DELETE", SocialRoutes.Base + "/game-invites/{id:guid}", (http, me) =>
        {
            if (store.GameInvites.RemoveAll(i => i.ToUserId == me.Id && i.Invite.Id == http.Id()) == 0) throw new ApiError(404, "That invite is gone.");
            return Results.NoContent();
        });

        app.MapAuthed<SendFriendRequest>("POST", SocialRoutes.Requests, (_, me, req) =>
        {
            Store.RequireName(me);
            var code = SocialRules.NormalizeFriendCode(req.FriendCode) ?? throw ApiError.Invalid("FriendCode", "A friend code looks like ABCDE-23456.");
            var other = store.Accounts.Values.FirstOrDefault(a => a.FriendCode == code) ?? throw new ApiError(404, "No player has that friend code. Check it with your friend.");
            if (other.Id == me.Id) throw new ApiError(400, "That's your own friend code.");
            if (store.Blocked(me.Id, other.Id)) throw new ApiError(403, "You can't send this player a friend request.");
            if (store.AreFriends(me.Id, other.Id)) throw new ApiError(409, "You're already friends.");
            // A request crossing theirs is an agreement: the friendship starts now.
            if (store.FriendRequests.FirstOrDefault(r => r.FromId == other.Id && r.ToId == me.Id) is { } theirs)
            {
                store.FriendRequests.Remove(theirs);
                store.Friendships[Store.Pair(me.Id, other.Id)] = store.Now;
                return Results.Ok(new FriendRequestResult(true, RequestDto(store, me, theirs)));
            }
            var mine = store.FriendRequests.FirstOrDefault(r => r.FromId == me.Id && r.ToId == other.Id);
            if (mine is null) store.FriendRequests.Add(mine = new FriendRequest(Guid.NewGuid(), me.Id, other.Id, store.Now));
            return Results.Ok(new FriendRequestResult(false, RequestDto(store, me, mine)));
        });

        app.MapAuthed("POST", SocialRoutes.Requests + "/{id:guid}/accept", (http, me) =>
        {
            Store.RequireName(me);
            var r = store.FriendRequests.FirstOrDefault(r => r.Id == http.Id() && r.ToId == me.Id) ?? throw new ApiError(404, "That friend request is gone.");
            store.FriendRequests.Remove(r);
            store.Friendships[Store.Pair(me.Id, r.FromId)] = store.Now;
            return Results.NoContent();
        });

        // Declines a request sent to you, or cancels one you sent.
        app.MapAuthed("DELETE", SocialRoutes.Requests + "/{id:guid}", (http, me) =>
        {
            if (store.FriendRequests.RemoveAll(r => r.Id == http.Id() && (r.ToId == me.Id || r.FromId == me.Id)) == 0)
                throw new ApiError(404, "That friend request is gone.");
            return Results.NoContent();
        });

        app.MapAuthed("DELETE", SocialRoutes.Friends + "/{id:guid}", (http, me) =>
        {
            if (!store.Friendships.Remove(Store.Pair(me.Id, http.Id()))) throw new ApiError(404, "You aren't friends with that player.");
            return Results.NoContent();
        });

        app.MapAuthed("PUT", SocialRoutes.Blocks + "/{id:guid}", (http, me) =>
        {
            var other = http.Id();
            if (other == me.Id) throw new ApiError(400, "You can't block yourself.");
            if (!store.Accounts.ContainsKey(other)) throw new ApiError(404, "That player doesn't exist.");
            store.Blocks.TryAdd((me.Id, other), store.Now);
            // A block ends the friendship and any request between the two.
            store.Friendships.Remove(Store.Pair(me.Id, other));
            store.FriendRequests.RemoveAll(r => Store.Pair(r.FromId, r.ToId) == Store.Pair(me.Id, other));
            return Results.NoContent();
        });

        app.MapAuthed("DELETE", SocialRoutes.Blocks + "/{id:guid}", (http, me) =>
        {
            store.Blocks.Remove((me.Id, http.Id()));
            return Results.NoContent();
        });

        app.MapAuthed("GET", SocialRoutes.Blocks, (_, me) => Results.Ok(store.Blocks.Where(b => b.Key.Blocker == me.Id)
            .Select(b => new BlockedPlayerDto(b.Key.Blocked, store.PublicName(b.Key.Blocked), b.Value)).OrderBy(b => b.DisplayName).ToList()));

        app.MapAuthed<PresenceRequest>("PUT", SocialRoutes.Presence, (_, me, req) =>
        {
            if (!States.Contains(req.State)) throw ApiError.Invalid("State", "Presence is online, away, in-game or offline.");
            me.PresenceState = req.State;
            me.PresenceGameId = req.State == PresenceStates.InGame ? req.GameId : null;
            me.LastSeenUtc = store.Now;
            return Results.NoContent();
        });

        app.MapAuthed("GET", SocialRoutes.Base + "/chats/{id:guid}/messages", (http, me) =>
        {
            var friend = Friend(store, me, http.Id());
            long.TryParse(http.Request.Query["after"], out var after);
            return Results.Ok(store.Messages.Where(m => m.Id > after && Store.Pair(m.FromId, m.ToId) == Store.Pair(me.Id, friend))
                .Select(m => new ChatMessageDto(m.Id, m.FromId, m.ToId, m.Text, m.SentUtc)).ToList());
        });

        app.MapAuthed<SendMessageRequest>("POST", SocialRoutes.Base + "/chats/{id:guid}/messages", (http, me, req) =>
        {
            Store.RequireName(me);
            var friend = Friend(store, me, http.Id());
            var text = (req.Text ?? "").Trim();
            if (text.Length is 0 or > MaxMessage) throw ApiError.Invalid("Text", $"A message is 1 to {MaxMessage} characters.");
            var m = new ChatMessage(++store.LastMessageId, me.Id, friend, text, store.Now);
            store.Messages.Add(m);
            return Results.Ok(new ChatMessageDto(m.Id, m.FromId, m.ToId, m.Text, m.SentUtc));
        });

        app.MapAuthed<MarkReadRequest>("POST", SocialRoutes.Base + "/chats/{id:guid}/read", (http, me, req) =>
        {
            var friend = Friend(store, me, http.Id());
            var key = (me.Id, friend);
            store.ReadMarks[key] = Math.Max(store.ReadMarks.GetValueOrDefault(key), req.UpTo);
            return Results.NoContent();
        });
    }

    private static Guid Other((Guid, Guid) pair, Guid me) => pair.Item1 == me ? pair.Item2 : pair.Item1;

    private static Guid Friend(Store store, Account me, Guid other)
        => store.AreFriends(me.Id, other) ? other : throw new ApiError(403, "You can only chat with your friends.");

    private static SocialMeDto MeDto(Store store, Account me)
    {
        me.FriendCode ??= NewFriendCode(store);
        return new SocialMeDto(me.Id, me.DisplayName, me.NameChosen, me.FriendCode, me.AppearOffline);
    }

    private static string NewFriendCode(Store store)
    {
        while (true)
        {
            var chars = RandomNumberGenerator.GetItems<char>(SocialRules.FriendCodeAlphabet, 10);
            var code = $"{new string(chars[..5])}-{new string(chars[5..])}";
            if (store.Accounts.Values.All(a => a.FriendCode != code)) return code;
        }
    }

    private static FriendDto FriendDto(Store store, Account me, Account f, DateTime since)
    {
        var live = !f.AppearOffline && f.PresenceState != PresenceStates.Offline && f.LastSeenUtc > store.Now - PresenceTimeout;
        var presence = live ? f.PresenceState : PresenceStates.Offline;
        var game = live && f.PresenceGameId is { } g && store.Games.TryGetValue(g, out var found) ? found.Title : null;
        var unread = store.Messages.Count(m => m.FromId == f.Id && m.ToId == me.Id && m.Id > store.ReadMarks.GetValueOrDefault((me.Id, f.Id)));
        // The client reads a null title as "in a game" without a name.
        return new FriendDto(f.Id, store.PublicName(f.Id), presence, game!, f.AppearOffline ? null : f.LastSeenUtc, unread, since);
    }

    private static FriendRequestDto RequestDto(Store store, Account me, FriendRequest r)
    {
        var other = r.FromId == me.Id ? r.ToId : r.FromId;
        return new FriendRequestDto(r.Id, other, store.PublicName(other), r.ToId == me.Id, r.CreatedUtc);
    }

    private static void Forget(Store store, Guid id)
    {
        foreach (var k in store.Friendships.Keys.Where(k => k.Item1 == id || k.Item2 == id).ToList()) store.Friendships.Remove(k);
        store.FriendRequests.RemoveAll(r => r.FromId == id || r.ToId == id);
        foreach (var k in store.Blocks.Keys.Where(k => k.Blocker == id || k.Blocked == id).ToList()) store.Blocks.Remove(k);
        store.Messages.RemoveAll(m => m.FromId == id || m.ToId == id);
        foreach (var k in store.ReadMarks.Keys.Where(k => k.Reader == id || k.Friend == id).ToList()) store.ReadMarks.Remove(k);
        store.GameInvites.RemoveAll(i => i.ToUserId == id || i.Invite.FromUserId == id);
    }
}
