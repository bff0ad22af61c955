/*
 * Tests friends, direct messages, presence and game community hubs through TaltaTiaApiClient, each
 * test against its own TestServer. Player registers a client, signs it in and usually sets a
 * display name, then returns the client with the account's user id. StudioWithGame adds a
 * developer account that owns one published game, and the hub tests post under that game. Presence
 * expiry is driven by moving server.Store.ClockOffset forward.
 */
using TaltaTia.Contracts;
using TaltaTia.Desktop.Services;

namespace TaltaTia.Tests;

/// <summary>The launcher's friends, chat and community jobs through TaltaTiaApiClient against the stand-in server.</summary>
public class ServerSocialTests
{
    /// <summary>
    /// Each player's email is built from its name with one shared password, so a name can be used
    /// once per server; chooseName false leaves the display name unset and reads the id from the
    /// profile instead.
    /// </summary>
    private static async Task<(TaltaTiaApiClient Api, Guid Id)> Player(TestServer server, string name, bool chooseName = true)
    {
        var api = new TaltaTiaApiClient(server.Http());
        await api.RegisterAsync(name + "@example.com", "password 123");
        await api.LoginAsync(name + "@example.com", "password 123");
        var profile = chooseName ? await api.UpdateProfileAsync(new UpdateProfileRequest(name, "", null)) : await api.GetProfileAsync();
        return (api, profile.UserId);
    }

    [Fact]
    public async Task FriendsByCodeChatWithUnreadCounts()
    {
        await using var server = await TestServer.StartAsync();
        var (ann, annId) = await Player(server, "Ann", chooseName: false);
        var (bob, bobId) = await Player(server, "Bob");
        var bobCode = (await bob.GetSocialMeAsync()).FriendCode;
        // A player with no display name cannot send friend requests.
        var noName = await Assert.ThrowsAsync<ApiException>(() => ann.SendFriendRequestAsync(bobCode));
        Assert.Contains("display name", noName.Message);
        await ann.UpdateProfileAsync(new UpdateProfileRequest("Ann", "", null));
        var annCode = (await ann.GetSocialMeAsync()).FriendCode;
        // A request to one's own friend code is refused.
        await Assert.ThrowsAsync<ApiException>(() => ann.SendFriendRequestAsync(annCode));

        // The code in lower case, with spaces in place of dashes, still reaches Bob, so codes are
        // matched regardless of case and separator.
        var sent = await ann.SendFriendRequestAsync(bobCode.ToLowerInvariant().Replace("-", " "));
        // A one-sided request stays pending until the other player accepts it.
        Assert.False(sent.Accepted);
        var incoming = Assert.Single((await bob.GetFriendsAsync()).Requests);
        Assert.True(incoming.Incoming);
        await bob.AcceptFriendRequestAsync(incoming.Id);
        Assert.Equal("Bob", Assert.Single((await ann.GetFriendsAsync()).Friends).DisplayName);

        var hello = await bob.SendMessageAsync(annId, "hello");
        await bob.SendMessageAsync(annId, "are you there?");
        // Both unread messages count toward Bob's entry on Ann's friend list.
        Assert.Equal(2, Assert.Single((await ann.GetFriendsAsync()).Friends).Unread);
        var messages = await ann.GetMessagesAsync(bobId, null);
        Assert.Equal(["hello", "are you there?"], messages.Select(m => m.Text));
        // Passing a message id returns only the messages after it.
        Assert.Equal("are you there?", Assert.Single(await ann.GetMessagesAsync(bobId, hello.Id)).Text);
        // Marking the newest message read brings the unread count to zero.
        await ann.MarkReadAsync(bobId, messages[^1].Id);
        Assert.Equal(0, Assert.Single((await ann.GetFriendsAsync()).Friends).Unread);
    }

    [Fact]
    public async Task CrossingRequestsMakeFriendsAndABlockEndsIt()
    {
        await using var server = await TestServer.StartAsync();
        var (ann, annId) = await Player(server, "Ann");
        var (bob, bobId) = await Player(server, "Bob");
        var annCode = (await ann.GetSocialMeAsync()).FriendCode;
        await ann.SendFriendRequestAsync((await bob.GetSocialMeAsync()).FriendCode);
        // Bob requests Ann while her request to him is still pending, so the two become friends at
        // once with no separate accept.
        Assert.True((await bob.SendFriendRequestAsync(annCode)).Accepted);
        Assert.Single((await bob.GetFriendsAsync()).Friends);

        // Blocking ends the friendship on both sides, and the blocked player can neither message
        // nor send a new request.
        await ann.BlockAsync(bobId);
        Assert.Empty((await ann.GetFriendsAsync()).Friends);
        Assert.Empty((await bob.GetFriendsAsync()).Friends);
        Assert.Equal(bobId, Assert.Single(await ann.GetBlockedAsync()).UserId);
        await Assert.ThrowsAsync<ApiException>(() => bob.SendMessageAsync(annId, "hi"));
        await Assert.ThrowsAsync<ApiException>(() => bob.SendFriendRequestAsync(annCode));
    }

    [Fact]
    public async Task PresenceShowsOnlineUntilAFriendGoesQuiet()
    {
        await using var server = await TestServer.StartAsync();
        var (ann, _) = await Player(server, "Ann");
        var (bob, _) = await Player(server, "Bob");
        await ann.SendFriendRequestAsync((await bob.GetSocialMeAsync()).FriendCode);
        await bob.SendFriendRequestAsync((await ann.GetSocialMeAsync()).FriendCode);

        await bob.SetPresenceAsync("online", null);
        Assert.Equal("online", Assert.Single((await ann.GetFriendsAsync()).Friends).Presence);
        // Appearing offline shows the player as offline to friends even though online presence was
        // set.
        await bob.SetAppearOfflineAsync(true);
        Assert.Equal("offline", Assert.Single((await ann.GetFriendsAsync()).Friends).Presence);
        await bob.SetAppearOfflineAsync(false);
        // With appear-offline cleared, five minutes without a presence update already reads as
        // offline, so presence lapses unless it is renewed.
        server.Store.ClockOffset += TimeSpan.FromMinutes(5);
        Assert.Equal("offline", Assert.Single((await ann.GetFriendsAsync()).Friends).Presence);
    }

    [Fact]
    public async Task AThreadIsRepliedToReportedAndLockedByTheStudio()
    {
        await using var server = await TestServer.StartAsync();
        var (studio, gameId) = await StudioWithGame(server);
        var (ann, _) = await Player(server, "Ann");
        var (bob, _) = await Player(server, "Bob");
        // A hub search for "space" finds the one published game.
        Assert.Equal(gameId, Assert.Single(await ann.GetHubsAsync("space")).GameId);

        var thread = await ann.NewThreadAsync(gameId, "Boss fight", "How do I beat it?");
        var replied = await bob.ReplyAsync(thread.Id, "Jump a lot.");
        var reply = Assert.Single(replied.Replies);
        await ann.ReportPostAsync(reply.Id, "Not helpful and rude");
        // Only the studio may read the reports for its game; the player who reported is refused.
        await Assert.ThrowsAsync<ApiException>(() => ann.GetReportsAsync(gameId));
        Assert.Equal("Jump a lot.", Assert.Single(await studio.GetReportsAsync(gameId)).Content);

        // Locking is also studio-only; once a thread is locked, CanReply is false and replies are
        // refused.
        await Assert.ThrowsAsync<ApiException>(() => ann.ModerateThreadAsync(thread.Id, "lock"));
        await studio.ModerateThreadAsync(thread.Id, "lock");
        Assert.False((await bob.GetThreadAsync(thread.Id)).CanReply);
        await Assert.ThrowsAsync<ApiException>(() => bob.ReplyAsync(thread.Id, "One more thing"));
    }

    [Fact]
    public async Task ABannedPlayerCannotPost()
    {
        await using var server = await TestServer.StartAsync();
        var (studio, gameId) = await StudioWithGame(server);
        var (ann, annId) = await Player(server, "Ann");
        var thread = await studio.NewThreadAsync(gameId, "Patch notes", "Version 2 is out.");
        await ann.ReplyAsync(thread.Id, "Buy my gold!");

        await studio.BanAsync(gameId, annId, "Spam");
        // The hub tells the banned player about the ban, and replies fail with a message naming
        // it.
        Assert.True((await ann.GetHubAsync(gameId)).Banned);
        var refused = await Assert.ThrowsAsync<ApiException>(() => ann.ReplyAsync(thread.Id, "More gold!"));
        Assert.Contains("banned", refused.Message);
        // Unbanning restores posting right away.
        await studio.UnbanAsync(gameId, annId);
        await ann.ReplyAsync(thread.Id, "Sorry.");
    }

    [Fact]
    public async Task PostingFasterThanTheRateIsRefused()
    {
        await using var server = await TestServer.StartAsync();
        var (_, gameId) = await StudioWithGame(server);
        var (ann, _) = await Player(server, "Ann");
        // Exactly ThreadsPer10Minutes threads go through in quick succession; the next one gets
        // 429 Too Many Requests.
        for (var i = 0; i < CommunityRules.ThreadsPer10Minutes; i++) await ann.NewThreadAsync(gameId, "Thread " + i, "Body");
        var ex = await Assert.ThrowsAsync<ApiException>(() => ann.NewThreadAsync(gameId, "One too many", "Body"));
        Assert.Equal(System.Net.HttpStatusCode.TooManyRequests, ex.Status);
        Assert.Contains("too fast", ex.Message);
    }

    /// <summary>
    /// A player named Dev registers as a developer, then creates and publishes a free game with the
    /// slug "space-game", which the hub search above finds by its title.
    /// </summary>
    private static async Task<(TaltaTiaApiClient Studio, Guid GameId)> StudioWithGame(TestServer server)
    {
        var (studio, _) = await Player(server, "Dev");
        await studio.RegisterDeveloperAsync("Star Studio", null);
        var game = await studio.CreateGameAsync(new CreateGameRequest("space-game", "Space Game", "Pitch", "About", CoverImageUrl: "", IsFree: true));
        await studio.PublishGameAsync(game.Id);
        return (studio, game.Id);
    }
}
