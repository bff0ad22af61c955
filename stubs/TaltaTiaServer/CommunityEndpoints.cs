/*
 * STAND-IN server (see Program.cs). A community hub per published game: threads and posts paged
 * by CommunityRules, reports, moderation by the game's studio (or an Admin), bans and posting rates.
 */
using TaltaTia.Contracts;

namespace TaltaTia.Server;

public sealed class ForumThread
{
    public Guid Id { get; } = Guid.NewGuid();
    public Guid GameId { get; init; }
    public required string Title { get; set; }
    public bool Pinned { get; set; }
    public bool Locked { get; set; }
    public bool Removed { get; set; }
    /// <summary>The opening post first, then the replies in order.</summary>
    public List<ForumPost> Posts { get; } = [];
}

public sealed class ForumPost
{
    public Guid Id { get; } = Guid.NewGuid();
    public Guid AuthorId { get; init; }
    public required string Body { get; set; }
    public DateTime CreatedUtc { get; init; }
    public DateTime? EditedUtc { get; set; }
    public bool Removed { get; set; }
    /// <summary>"moderator", "author" or "account" (deleted with the player's account).</summary>
    public string? RemovedBy { get; set; }
}

public sealed record ForumReport(Guid Id, Guid ThreadId, Guid PostId, Guid ReporterId, string Reason, DateTime CreatedUtc);

public sealed partial class Store
{
    public Dictionary<Guid, ForumThread> Threads { get; } = [];
    public List<ForumReport> Reports { get; } = [];
    public Dictionary<(Guid Game, Guid User), (string Reason, DateTime CreatedUtc)> Bans { get; } = [];
    /// <summary>When each player started threads and wrote replies, for the posting rates.</summary>
    public List<(Guid User, bool Thread, DateTime At)> Postings { get; } = [];
}

public static class CommunityEndpoints
{
    private const string Base = CommunityRoutes.Base;
    public static readonly TimeSpan RateWindow = TimeSpan.FromMinutes(10);

    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<Store>();
        store.Deleted.Add(a =>
        {
            foreach (var p in store.Threads.Values.SelectMany(t => t.Posts).Where(p => p.AuthorId == a.Id))
                (p.Body, p.Removed, p.RemovedBy) = ("", true, "account");
            foreach (var k in store.Bans.Keys.Where(k => k.User == a.Id).ToList()) store.Bans.Remove(k);
        });
        store.ExportParts.Add(a => ("community.json", store.Threads.Values.SelectMany(t => t.Posts.Where(p => p.AuthorId == a.Id)
            .Select(p => new { ThreadId = t.Id, t.GameId, Thread = t.Title, p.Id, p.Body, p.CreatedUtc, p.EditedUtc, p.Removed }))));

        app.MapAuthed("GET", Base + "/hubs", (http, me) =>
        {
            var search = http.Request.Query["search"].ToString().Trim();
            return Results.Ok(store.Games.Values.Where(g => g.IsPublished && g.Title.Contains(search, StringComparison.OrdinalIgnoreCase))
                .Select(g =>
                {
                    var threads = store.Threads.Values.Where(t => t.GameId == g.Id && !t.Removed).ToList();
                    return new HubSummaryDto(g.Id, g.Slug, g.Title, threads.Count, threads.Count == 0 ? null : threads.Max(LastActivity));
                })
                .OrderByDescending(h => h.LastActivityUtc).ThenBy(h => h.Title).ToList());
        });

        app.MapAuthed("GET", Base + "/hubs/{id:guid}", (http, me) =>
        {
            var g = store.PublishedGame(http.Id());
            var mod = CanModerate(me, g);
            var threads = store.Threads.Values.Where(t => t.GameId == g.Id && (mod || !t.Removed))
                .OrderByDescending(t => t.Pinned).ThenByDescending(LastActivity)
                .Select(t => new ThreadSummaryDto(t.Id, t.Title, t.Posts[0].AuthorId, store.PublicName(t.Posts[0].AuthorId), Badge(store, g, t.Posts[0].AuthorId)!,
                    t.Posts.Skip(1).Count(p => !p.Removed), t.Posts[0].CreatedUtc, LastActivity(t), t.Pinned, t.Locked, t.Removed,
                    store.Blocks.ContainsKey((me.Id, t.Posts[0].AuthorId)))).ToList();
            return Results.Ok(new HubDto(g.Id, g.Slug, g.Title, mod, store.Bans.ContainsKey((g.Id, me.Id)), threads));
        });

        app.MapAuthed("GET", Base + "/threads/{id:guid}", (http, me) =>
        {
            var (t, g) = Thread(store, me, http.Id());
            return Results.Ok(ThreadDto(store, me, t, g, int.TryParse(http.Request.Query["page"], out var page) ? page : 1));
        });

        app.MapAuthed<NewThreadRequest>("POST", Base + "/hubs/{id:guid}/threads", (http, me, req) =>
        {
            var g = store.PublishedGame(http.Id());
            CheckPoster(store, me, g, thread: true);
            var title = (req.Title ?? "").Trim();
            if (title.Length is 0 or > CommunityRules.MaxTitle) throw ApiError.Invalid("Title", $"A title is 1 to {CommunityRules.MaxTitle} characters.");
            var t = new ForumThread { GameId = g.Id, Title = title };
            t.Posts.Add(new ForumPost { AuthorId = me.Id, Body = Body(req.Body), CreatedUtc = store.Now });
            store.Threads[t.Id] = t;
            store.Postings.Add((me.Id, true, store.Now));
            return Results.Ok(ThreadDto(store, me, t, g, 1));
        });

        app.MapAuthed<NewPostRequest>("POST", Base + "/threads/{id:guid}/posts", (http, me, req) =>
        {
            var (t, g) = Thread(store, me, http.Id());
            CheckPoster(store, me, g, thread: false);
            if (t.Locked && !CanModerate(me, g)) throw new ApiError(403, "This discussion is locked.");
            t.Posts.Add(new ForumPost { AuthorId = me.Id, Body = Body(req.Body), CreatedUtc = store.Now });
            store.Postings.Add((me.Id, false, store.Now));
            return Results.Ok(ThreadDto(store, me, t, g, int.MaxValue));
        });

        app.MapAuthed<EditPostRequest>("PUT", Base + "/posts/{id:guid}", (http, me, req) =>
        {
            var (t, p, g) = Post(store, me, http.Id());
            if (p.AuthorId != me.Id) throw new ApiError(403, "You can only edit your own posts.");
            if (p.Removed) throw new ApiError(409, "This post was removed.");
            if (store.Bans.ContainsKey((g.Id, me.Id))) throw new ApiError(403, "You're banned from posting in this game's community.");
            p.Body = Body(req.Body);
            p.EditedUtc = store.Now;
            if (req.Title is { } title && p == t.Posts[0])
                t.Title = title.Trim() is { Length: > 0 and <= CommunityRules.MaxTitle } tt ? tt : throw ApiError.Invalid("Title", $"A title is 1 to {CommunityRules.MaxTitle} characters.");
            return Results.NoContent();
        });

        app.MapAuthed("DELETE", Base + "/posts/{id:guid}", (http, me) =>
        {
            var (t, p, _) = Post(store, me, http.Id());
            if (p.AuthorId != me.Id) throw new ApiError(403, "You can only delete your own posts.");
            // The opening post takes its discussion with it.
            if (p == t.Posts[0])
            {
                store.Threads.Remove(t.Id);
                store.Reports.RemoveAll(r => r.ThreadId == t.Id);
            }
            else
            {
                (p.Body, p.Removed, p.RemovedBy) = ("", true, "author");
                store.Reports.RemoveAll(r => r.PostId == p.Id);
            }
            return Results.NoContent();
        });

        app.MapAuthed<ReportRequest>("POST", Base + "/posts/{id:guid}/report", (http, me, req) =>
        {
            var (t, p, _) = Post(store, me, http.Id());
            var reason = (req.Reason ?? "").Trim();
            if (reason.Length is 0 or > CommunityRules.MaxReason) throw ApiError.Invalid("Reason", $"Say what's wrong in 1 to {CommunityRules.MaxReason} characters.");
            if (p.AuthorId == me.Id) throw new ApiError(400, "You can't report your own post.");
            if (!store.Reports.Any(r => r.PostId == p.Id && r.ReporterId == me.Id))
                store.Reports.Add(new ForumReport(Guid.NewGuid(), t.Id, p.Id, me.Id, reason, store.Now));
            return Results.NoContent();
        });

        app.MapAuthed<ModerateRequest>("POST", Base + "/threads/{id:guid}/moderate", (http, me, req) =>
        {
            var (t, g) = Thread(store, me, http.Id());
            Moderator(me, g);
            switch (req.Action)
            {
                case ModerationActions.Pin: t.Pinned = true; break;
                case ModerationActions.Unpin: t.Pinned = false; break;
                case ModerationActions.Lock: t.Locked = true; break;
                case ModerationActions.Unlock: t.Locked = false; break;
                case ModerationActions.Remove: t.Removed = true; store.Reports.RemoveAll(r => r.ThreadId == t.Id); break;
                case ModerationActions.Restore: t.Removed = false; break;
                default: throw ApiError.Invalid("Action", "A discussion can be pinned, unpinned, locked, unlocked, removed or restored.");
            }
            return Results.NoContent();
        });

        app.MapAuthed<ModerateRequest>("POST", Base + "/posts/{id:guid}/moderate", (http, me, req) =>
        {
            var (_, p, g) = Post(store, me, http.Id());
            Moderator(me, g);
            switch (req.Action)
            {
                case ModerationActions.Remove when !p.Removed:
                    (p.Removed, p.RemovedBy) = (true, "moderator");
                    store.Reports.RemoveAll(r => r.PostId == p.Id);
                    break;
                case ModerationActions.Restore when p.RemovedBy == "moderator":
                    (p.Removed, p.RemovedBy) = (false, null);
                    break;
                case ModerationActions.Remove or ModerationActions.Restore:
                    throw new ApiError(409, p.Removed ? "Its author deleted this post, so it can't be restored." : "This post isn't removed.");
                default: throw ApiError.Invalid("Action", "A post can be removed or restored.");
            }
            return Results.NoContent();
        });

        app.MapAuthed("GET", Base + "/hubs/{id:guid}/reports", (http, me) =>
        {
            var g = store.PublishedGame(http.Id());
            Moderator(me, g);
            return Results.Ok(store.Reports.Where(r => store.Threads.TryGetValue(r.ThreadId, out var t) && t.GameId == g.Id)
                .Select(r =>
                {
                    var t = store.Threads[r.ThreadId];
                    var p = t.Posts.First(p => p.Id == r.PostId);
                    return new ReportDto(r.Id, t.Id, p.Id, t.Title, p.AuthorId, store.PublicName(p.AuthorId), p.Body, r.Reason, store.PublicName(r.ReporterId), r.CreatedUtc);
                }).OrderBy(r => r.CreatedUtc).ToList());
        });

        app.MapAuthed<ModerateRequest>("POST", Base + "/reports/{id:guid}/resolve", (http, me, req) =>
        {
            var r = store.Reports.FirstOrDefault(r => r.Id == http.Id()) ?? throw new ApiError(404, "That report was already handled.");
            Moderator(me, store.Games[store.Threads[r.ThreadId].GameId]);
            if (req.Action != ModerationActions.Dismiss) throw ApiError.Invalid("Action", "A report is resolved by dismissing it, or by moderating the post.");
            store.Reports.Remove(r);
            return Results.NoContent();
        });

        app.MapAuthed("GET", Base + "/hubs/{id:guid}/bans", (http, me) =>
        {
            var g = store.PublishedGame(http.Id());
            Moderator(me, g);
            return Results.Ok(store.Bans.Where(b => b.Key.Game == g.Id)
                .Select(b => new BanDto(b.Key.User, store.PublicName(b.Key.User), b.Value.Reason, b.Value.CreatedUtc)).OrderBy(b => b.CreatedUtc).ToList());
        });

        app.MapAuthed<BanRequest>("POST", Base + "/hubs/{id:guid}/bans", (http, me, req) =>
        {
            var g = store.PublishedGame(http.Id());
            Moderator(me, g);
            if (!store.Accounts.TryGetValue(req.UserId, out var user)) throw new ApiError(404, "That player doesn't exist.");
            if (CanModerate(user, g)) throw new ApiError(400, "Moderators of this community can't be banned from it.");
            var reason = (req.Reason ?? "").Trim();
            if (reason.Length > CommunityRules.MaxReason) throw ApiError.Invalid("Reason", $"The reason can be at most {CommunityRules.MaxReason} characters.");
            store.Bans[(g.Id, user.Id)] = (reason, store.Now);
            return Results.NoContent();
        });

        app.MapAuthed("DELETE", Base + "/hubs/{id:guid}/bans/{user:guid}", (http, me) =>
        {
            var g = store.PublishedGame(http.Id());
            Moderator(me, g);
            store.Bans.Remove((g.Id, http.Id("user")));
            return Results.NoContent();
        });
    }

    private static DateTime LastActivity(ForumThread t) => t.Posts[^1].CreatedUtc;

    private static bool CanModerate(Account a, Game g) => a.Id == g.OwnerId || a.Roles.Contains(Roles.Admin);

    private static void Moderator(Account a, Game g)
    {
        if (!CanModerate(a, g)) throw new ApiError(403, "Only this game's studio can moderate its community.");
    }

    /// <summary>Null for ordinary players, which the launcher shows without a badge.</summary>
    private static string? Badge(Store store, Game g, Guid author)
        => author == g.OwnerId ? "developer" : store.Accounts.TryGetValue(author, out var a) && a.Roles.Contains(Roles.Admin) ? "moderator" : null;

    private static string Body(string? body)
    {
        var text = (body ?? "").Trim();
        return text.Length is > 0 and <= CommunityRules.MaxBody ? text : throw ApiError.Invalid("Body", $"A post is 1 to {CommunityRules.MaxBody} characters.");
    }

    /// <summary>A chosen name, no ban in this hub, and within the posting rates.</summary>
    private static void CheckPoster(Store store, Account me, Game g, bool thread)
    {
        Store.RequireName(me);
        if (store.Bans.ContainsKey((g.Id, me.Id))) throw new ApiError(403, "You're banned from posting in this game's community.");
        var limit = thread ? CommunityRules.ThreadsPer10Minutes : CommunityRules.PostsPer10Minutes;
        if (store.Postings.Count(p => p.User == me.Id && p.Thread == thread && p.At > store.Now - RateWindow) >= limit)
            throw new ApiError(429, $"You're posting too fast: at most {limit} {(thread ? "new discussions" : "replies")} in 10 minutes. Try again in a few minutes.");
    }

    /// <summary>A discussion of a published game; a removed one only for its moderators.</summary>
    private static (ForumThread, Game) Thread(Store store, Account me, Guid id)
    {
        if (store.Threads.TryGetValue(id, out var t) && store.Games.TryGetValue(t.GameId, out var g) && g.IsPublished && (!t.Removed || CanModerate(me, g)))
            return (t, g);
        throw new ApiError(404, "That discussion is gone.");
    }

    private static (ForumThread, ForumPost, Game) Post(Store store, Account me, Guid postId)
    {
        var t = store.Threads.Values.FirstOrDefault(t => t.Posts.Any(p => p.Id == postId)) ?? throw new ApiError(404, "That post is gone.");
        var (_, g) = Thread(store, me, t.Id);
        return (t, t.Posts.First(p => p.Id == postId), g);
    }

    private static ThreadDto ThreadDto(Store store, Account me, ForumThread t, Game g, int page)
    {
        var mod = CanModerate(me, g);
        var banned = store.Bans.ContainsKey((g.Id, me.Id));
        var replies = t.Posts.Count - 1;
        var pages = Math.Max(1, (replies + CommunityRules.PageSize - 1) / CommunityRules.PageSize);
        page = Math.Clamp(page, 1, pages);
        PostDto Dto(ForumPost p, bool removed)
        {
            var hidden = store.Blocks.ContainsKey((me.Id, p.AuthorId));
            // Moderators still read what they removed; everyone else sees a notice.
            var body = hidden || (removed && !(mod && p.RemovedBy is null or "moderator")) ? "" : p.Body;
            return new PostDto(p.Id, p.AuthorId, store.PublicName(p.AuthorId), Badge(store, g, p.AuthorId)!, body, p.CreatedUtc, p.EditedUtc,
                removed, removed ? p.RemovedBy ?? "moderator" : null, hidden, p.AuthorId == me.Id);
        }
        return new ThreadDto(t.Id, g.Id, g.Title, t.Title, t.Pinned, t.Locked, t.Removed, mod, !banned && !t.Removed && (!t.Locked || mod),
            Dto(t.Posts[0], t.Removed || t.Posts[0].Removed),
            t.Posts.Skip(1 + (page - 1) * CommunityRules.PageSize).Take(CommunityRules.PageSize).Select(p => Dto(p, p.Removed)).ToList(), page, pages);
    }
}
