/*
 * Exercises the community pages end to end against a real server started in the test process. Each
 * test goes through Run, which starts a fresh server and two signed-in sessions and publishes one
 * free game. Ann's page is the one the shell hosts, and the studio's page is a bare
 * CommunityViewModel. Tests interleave the two pages, so one side must reopen a hub or thread
 * before it sees the other's changes. PostThread is the shared first step of most tests.
 */
using TaltaTia.Contracts;
using TaltaTia.Desktop.Services;
using TaltaTia.Desktop.ViewModels;
using TaltaTia.Server;

namespace TaltaTia.Tests;

/// <summary>The Community section's jobs through CommunityViewModel against the stand-in server:
/// Ann's page as the shell builds it, the studio's page on a second session.</summary>
public class CommunityTests
{
    /// <summary>
    /// Builds isolated state per test: a new server, a new harness and two service sets, so nothing
    /// leaks between tests. The harness is disposed before the server because of the reverse order
    /// of the using declarations.
    /// </summary>
    private static async Task Run(Func<CommunityViewModel, CommunityViewModel, MainViewModel, TestServer, Guid, Task> body)
    {
        await using var server = await TestServer.StartAsync();
        using var h = new AppHarness(server.BaseUrl);
        await AppHarness.Ui(async () =>
        {
            var annServices = h.Services();
            var main = h.Main(annServices);
            var studioServices = h.Services();
            // The studio page has no shell around it, so its constructor's callback argument is
            // given an empty lambda.
            var studio = new CommunityViewModel(studioServices, () => { });
            await SignUp(annServices.Api, "Ann");
            await SignUp(studioServices.Api, "Dev");
            // The second user must be registered as a developer before creating a game, and the
            // game is published so that Ann's hub search can find it.
            await studioServices.Api.RegisterDeveloperAsync("Star Studio", null);
            var game = await studioServices.Api.CreateGameAsync(new CreateGameRequest("space-game", "Space Game", "Pitch", "About", CoverImageUrl: "", IsFree: true));
            await studioServices.Api.PublishGameAsync(game.Id);
            // The body receives Ann's page taken from the shell, which is the same object later
            // compared with main.CurrentPage.
            await body(main.Community, studio, main, server, game.Id);
            await main.DisposeAsync();
        });
    }

    /// <summary>
    /// Registers and logs in with a fixed password, then sets the display name. Later assertions
    /// compare reporter and ban names against that name, such as "Ann".
    /// </summary>
    private static async Task SignUp(TaltaTiaApiClient api, string name)
    {
        await api.RegisterAsync(name + "@example.com", "password 123");
        await api.LoginAsync(name + "@example.com", "password 123");
        await api.UpdateProfileAsync(new UpdateProfileRequest(name, "", null));
    }

    /// <summary>
    /// Opens the game's hub, composes and posts a thread. The assertion passes page.Message as its
    /// failure text, so a refused post shows the server's reason.
    /// </summary>
    private static async Task PostThread(CommunityViewModel page, Guid gameId, string title)
    {
        await page.OpenHubByIdAsync(gameId);
        page.StartThread();
        page.NewTitle = title;
        page.NewBody = "How do I beat the boss?";
        await page.PostThreadAsync();
        Assert.True(page.IsThread, page.Message);
    }

    [Fact]
    public Task HubsAreSearchedAndOpened() => Run(async (ann, _, main, _, gameId) =>
    {
        ann.Search = "nothing like it";
        await ann.LoadHubsAsync();
        // A query that matches no game leaves the hub list empty and sets NoHubs.
        Assert.True(ann.NoHubs);
        ann.Search = "space";
        await ann.LoadHubsAsync();
        var hub = Assert.Single(ann.Hubs);
        // The freshly published game has no discussions yet.
        Assert.Equal("0 discussions", hub.ThreadsText);
        await ann.OpenHubAsync(hub);
        Assert.True(ann.IsHub && ann.NoThreads && ann.CanPost);
        Assert.Equal("Space Game", ann.HubTitle);
        // Ann is not the game's developer, so she may post but not moderate.
        Assert.False(ann.CanModerate);

        ann.BackToHubs();
        Assert.True(ann.IsHubs);
        // Opening the community from elsewhere switches the shell to the same Community page and
        // lands on the game's hub.
        await main.OpenCommunityAsync(gameId);   // from the game's store page
        Assert.Same(ann, main.CurrentPage);
        Assert.True(ann.IsHub);
    });

    [Fact]
    public Task AThreadAndAReplyArePosted() => Run(async (ann, _, _, _, gameId) =>
    {
        await PostThread(ann, gameId, "Boss fight");
        // A successful post closes the composer and shows the new thread, holding only its opening
        // post.
        Assert.False(ann.IsComposing);
        Assert.Equal("Boss fight", ann.ThreadTitle);
        Assert.True(Assert.Single(ann.Posts).IsOpening);
        ann.ReplyText = "Never mind, done it.";
        await ann.ReplyAsync();
        Assert.Equal("Never mind, done it.", ann.Posts[1].Text);
        // The reply box is cleared after a successful reply.
        Assert.Equal("", ann.ReplyText);

        await ann.BackToHubAsync();
        Assert.True(ann.IsHub);
        // Going back reloads the hub, so the thread row now counts the reply.
        Assert.Equal("1 reply", Assert.Single(ann.Threads).RepliesText);
    });

    [Fact]
    public Task ALongThreadIsPaged() => Run(async (ann, _, _, server, gameId) =>
    {
        await PostThread(ann, gameId, "Long one");
        // The replies are written straight into the store under its Sync lock, as MarkPaid does,
        // rather than posted one by one through the API.
        lock (server.Store.Sync)
        {
            var thread = server.Store.Threads[ann.Thread!.Id];
            for (var i = 0; i < CommunityRules.PageSize + 5; i++)
                thread.Posts.Add(new ForumPost { AuthorId = thread.Posts[0].AuthorId, Body = "Reply " + i, CreatedUtc = server.Store.Now });
        }
        // The thread is reopened from the hub so the page loads the replies added behind its back.
        await ann.BackToHubAsync();
        await ann.OpenThreadAsync(ann.Threads[0]);
        Assert.Equal("Page 1 of 2", ann.PageText);
        Assert.Equal(1 + CommunityRules.PageSize, ann.Posts.Count);
        Assert.True(ann.HasNextPage && !ann.HasPrevPage);

        await ann.NextPageAsync();
        Assert.Equal("Page 2 of 2", ann.PageText);
        // Worked example with PageSize 50: 55 replies are added. Page 1 shows the opening post
        // plus replies 0 to 49 (51 posts), and page 2 shows replies 50 to 54.
        Assert.Equal(["Reply 50", "Reply 51", "Reply 52", "Reply 53", "Reply 54"], ann.Posts.Select(p => p.Text));
        Assert.True(ann.HasPrevPage && !ann.HasNextPage);
        await ann.PrevPageAsync();
        Assert.True(ann.Posts[0].IsOpening);
    });

    [Fact]
    public Task OwnPostsAreEditedAndDeleted() => Run(async (ann, _, _, _, gameId) =>
    {
        await PostThread(ann, gameId, "Boss fight");
        ann.ReplyText = "First try.";
        await ann.ReplyAsync();
        var reply = ann.Posts[1];
        Assert.True(reply.CanEdit);
        ann.EditPost(reply);
        // EditPost copies the current text into the post's edit box.
        Assert.Equal("First try.", reply.EditText);
        reply.EditText = "Second try.";
        await ann.SaveEditAsync(reply);
        Assert.Equal("Second try.", ann.Posts[1].Text);
        // A saved edit marks the post's meta line as edited.
        Assert.EndsWith(" · edited", ann.Posts[1].Meta);

        await ann.DeletePostAsync(ann.Posts[1]);
        // Deleting a reply leaves a placeholder in place, and that placeholder can no longer be
        // edited.
        Assert.Equal("Deleted by its author.", ann.Posts[1].Text);
        Assert.False(ann.Posts[1].CanEdit);
        // Deleting the opening post takes the whole thread away, so the page falls back to the
        // hub.
        await ann.DeletePostAsync(ann.Posts[0]);
        Assert.True(ann.IsHub && ann.NoThreads);
    });

    [Fact]
    public Task AReportReachesTheStudioWhichDismissesIt() => Run(async (ann, studio, _, _, gameId) =>
    {
        await PostThread(studio, gameId, "Patch notes");
        await ann.OpenHubByIdAsync(gameId);
        await ann.OpenThreadAsync(ann.Threads[0]);
        var post = ann.Posts[0];
        // The studio's post carries the developer badge, and Ann cannot edit another user's post.
        Assert.Equal(("DEVELOPER", false), (post.Badge, post.CanEdit));
        ann.StartReport(post);
        post.ReportReason = "Rude";
        await ann.SendReportAsync(post);
        Assert.Equal("Thanks. The game's moderators will look at it.", ann.Message);

        await studio.OpenHubByIdAsync(gameId);
        Assert.True(studio.CanModerate);
        // The report appears in the studio's hub view with the reporter's display name.
        var report = Assert.Single(studio.Reports);
        Assert.Equal(("Rude", "Ann"), (report.Reason, report.ReporterName));
        await studio.DismissReportAsync(report);
        Assert.False(studio.HasReports);
    });

    [Fact]
    public Task TheStudioLocksAThreadAndRepliesAreRefused() => Run(async (ann, studio, _, _, gameId) =>
    {
        await PostThread(ann, gameId, "Boss fight");
        // The studio opens the thread directly by id at page 1, without going through the hub.
        await studio.OpenThreadByIdAsync(ann.Thread!.Id, 1);
        Assert.True(studio.ThreadCanModerate);
        await studio.ToggleLockAsync();
        await studio.TogglePinAsync();
        Assert.Equal(("Unlock", "Unpin"), (studio.LockText, studio.PinText));

        // Ann reloads the thread to see the lock the studio set.
        await ann.OpenThreadByIdAsync(ann.Thread.Id, 1);
        Assert.True(ann.ShowLockedNote);
        Assert.False(ann.CanReply);
        ann.ReplyText = "One more thing";
        await ann.ReplyAsync();
        // Even when a reply is attempted, the lock refuses it with a message.
        Assert.Equal("This discussion is locked.", ann.Message);
    });

    [Fact]
    public Task TheStudioRemovesAndRestoresPostsAndThreads() => Run(async (ann, studio, _, _, gameId) =>
    {
        await PostThread(ann, gameId, "Boss fight");
        ann.ReplyText = "Buy gold!";
        await ann.ReplyAsync();
        await studio.OpenThreadByIdAsync(ann.Thread!.Id, 1);
        await studio.ToggleRemovePostAsync(studio.Posts[1]);
        Assert.Equal("Restore", studio.Posts[1].ModerateText);
        await ann.OpenThreadByIdAsync(ann.Thread.Id, 1);
        // Ann reloads and sees the removed reply as a placeholder.
        Assert.Equal("Removed by a moderator.", ann.Posts[1].Text);
        await studio.ToggleRemovePostAsync(studio.Posts[1]);
        Assert.Equal("Remove", studio.Posts[1].ModerateText);

        await studio.ToggleRemoveAsync();
        Assert.Equal("Restore", studio.RemoveText);
        await ann.OpenHubByIdAsync(gameId);
        // Removing the whole discussion hides it from Ann's hub.
        Assert.True(ann.NoThreads);
        await studio.ToggleRemovePostAsync(studio.Posts[0]);   // the opening post restores the discussion
        Assert.Equal("Remove discussion", studio.RemoveText);
        await ann.OpenHubByIdAsync(gameId);
        // The reply was restored earlier, so the restored thread still counts one reply.
        Assert.Equal("1 reply", Assert.Single(ann.Threads).RepliesText);
    });

    [Fact]
    public Task ABannedAuthorCannotPostUntilUnbanned() => Run(async (ann, studio, _, _, gameId) =>
    {
        await PostThread(ann, gameId, "Buy gold");
        await studio.OpenHubByIdAsync(gameId);
        await studio.OpenThreadAsync(studio.Threads[0]);
        var post = studio.Posts[0];
        Assert.True(post.CanBan);
        studio.StartBan(post);
        post.BanReason = "Spam";
        await studio.BanAuthorAsync(post);
        // The ban message names the author by display name.
        Assert.Equal("Ann can no longer post in this game's community.", studio.Message);

        await ann.OpenHubByIdAsync(gameId);
        Assert.True(ann.IsBanned);
        Assert.False(ann.CanPost);

        await studio.BackToHubAsync();
        // The ban list is shown on the hub, so the studio goes back before checking it.
        var ban = Assert.Single(studio.Bans);
        Assert.Equal(("Ann", "Spam"), (ban.DisplayName, ban.Reason));
        await studio.UnbanAsync(ban);
        Assert.False(studio.HasBans);
        await ann.OpenHubByIdAsync(gameId);
        Assert.True(ann.CanPost);
    });
}
