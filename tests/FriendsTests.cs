/*
 * Drives the Friends page through FriendsViewModel against a local test server. One user's page is
 * reached through the shell, and a second user's page is built on its own services. Run starts the
 * server, registers and signs in both users, activates both pages, then hands them to the test
 * body; Befriend and Until are shared helpers. Both sessions use one server store, so what one
 * user does shows on the other's page only after that page refreshes or ticks, which is why the
 * tests call RefreshAsync between steps.
 */
using TaltaTia.Contracts;
using TaltaTia.Desktop.Services;
using TaltaTia.Desktop.ViewModels;

namespace TaltaTia.Tests;

/// <summary>The Friends section's jobs through FriendsViewModel against the stand-in server: Ann's
/// page as the shell builds it, Bob's page on a second session.</summary>
public class FriendsTests
{
    /// <summary>
    /// With annNamed false, Ann has no display name, so the name prompt can be tested; Bob is
    /// always named. Each user gets separate AppServices, and so a separate API client and sign-in.
    /// Ann's page comes from MainViewModel so the tests can check bell and notice text on the
    /// shell, while Bob's page gets a callback that does nothing. Everything runs inside
    /// AppHarness.Ui, and the shell is disposed after the body.
    /// </summary>
    private static async Task Run(Func<FriendsViewModel, FriendsViewModel, MainViewModel, TestServer, Task> body, bool annNamed = true)
    {
        await using var server = await TestServer.StartAsync();
        using var h = new AppHarness(server.BaseUrl);
        await AppHarness.Ui(async () =>
        {
            var annServices = h.Services();
            var main = h.Main(annServices);
            var bobServices = h.Services();
            var bob = new FriendsViewModel(bobServices, () => { });
            await SignUp(annServices.Api, "Ann", annNamed);
            await SignUp(bobServices.Api, "Bob", true);
            await main.Friends.ActivateAsync();
            await bob.ActivateAsync();
            await body(main.Friends, bob, main, server);
            await main.DisposeAsync();
        });
    }

    /// <summary>
    /// Registers and signs in with one shared password, then saves the display name through a
    /// profile update only when named is true.
    /// </summary>
    private static async Task SignUp(TaltaTiaApiClient api, string name, bool named)
    {
        await api.RegisterAsync(name + "@example.com", "password 123");
        await api.LoginAsync(name + "@example.com", "password 123");
        if (named) await api.UpdateProfileAsync(new UpdateProfileRequest(name, "", null));
    }

    /// <summary>
    /// The receiver must refresh before the request shows in Incoming, and the sender refreshes
    /// afterwards to see the new friend; Assert.Single also checks there is exactly one incoming
    /// request.
    /// </summary>
    private static async Task Befriend(FriendsViewModel from, FriendsViewModel to)
    {
        from.AddCode = to.FriendCode;
        await from.AddFriendAsync();
        await to.RefreshAsync();
        await to.AcceptAsync(Assert.Single(to.Incoming));
        await from.RefreshAsync();
    }

    // Waits for work the page started without awaiting it.
    private static async Task Until(Func<bool> done)
    {
        // Polls every 20 ms up to 250 times, about five seconds, then asserts once more so a
        // timeout fails the test rather than passing silently.
        for (var i = 0; i < 250 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    [Fact]
    public Task TheNamePromptShowsUntilADisplayNameIsChosen() => Run(async (ann, bob, main, _) =>
    {
        Assert.True(ann.ShowNeedsName);
        Assert.False(ann.ShowMain);

        // The name saved on the shell's profile page reaches the Friends page without any call on
        // that page, so the test waits for ShowMain instead of asserting at once.
        main.Profile.StartEdit();
        main.Profile.EditName = "Ann";
        await main.Profile.SaveProfileAsync();
        await Until(() => ann.ShowMain);
        Assert.Equal("Ann", ann.MyName);
    }, annNamed: false);

    [Fact]
    public Task AFriendIsAddedByCodeAndAccepts() => Run(async (ann, bob, _, _) =>
    {
        // A malformed code gets a hint about the format, while a lowercased real code is still
        // accepted, so codes match regardless of case.
        ann.AddCode = "not a code";
        await ann.AddFriendAsync();
        Assert.Equal("A friend code looks like ABCDE-23456.", ann.Message);

        ann.AddCode = bob.FriendCode.ToLowerInvariant();
        await ann.AddFriendAsync();
        Assert.Equal("Friend request sent to Bob.", ann.Message);
        Assert.Equal("Bob", Assert.Single(ann.Outgoing).DisplayName);
        await bob.RefreshAsync();
        // Bob's notice counts the pending request only after a refresh, and it clears once he
        // accepts.
        Assert.Equal("1 friend request", bob.NoticeText);
        await bob.AcceptAsync(Assert.Single(bob.Incoming));
        Assert.Equal("Ann", Assert.Single(bob.Friends).DisplayName);
        Assert.Null(bob.NoticeText);
        await ann.RefreshAsync();
        Assert.Equal("Bob", Assert.Single(ann.Friends).DisplayName);
        Assert.False(ann.HasOutgoing || ann.IsEmpty);
    });

    [Fact]
    public Task RequestsAreCancelledAndDeclined() => Run(async (ann, bob, _, _) =>
    {
        ann.AddCode = bob.FriendCode;
        await ann.AddFriendAsync();
        // DeclineAsync withdraws an outgoing request and refuses an incoming one; the message says
        // which happened.
        await ann.DeclineAsync(Assert.Single(ann.Outgoing));
        Assert.Equal("Cancelled your request to Bob.", ann.Message);
        await bob.RefreshAsync();
        Assert.False(bob.HasIncoming);

        ann.AddCode = bob.FriendCode;
        await ann.AddFriendAsync();
        await bob.RefreshAsync();
        await bob.DeclineAsync(Assert.Single(bob.Incoming));
        Assert.Equal("Declined Ann's request.", bob.Message);
        await ann.RefreshAsync();
        // After Bob declines, Ann has no friends and no requests left, so IsEmpty is true.
        Assert.True(ann.IsEmpty);
    });

    [Fact]
    public Task ChatGoesBothWaysWithUnreadCounts() => Run(async (ann, bob, main, _) =>
    {
        await Befriend(ann, bob);
        await bob.RefreshAsync();
        bob.SelectedFriend = Assert.Single(bob.Friends);
        bob.Draft = "hello";
        await bob.SendAsync();
        bob.Draft = "are you there?";
        await bob.SendAsync();
        Assert.Equal(["hello", "are you there?"], bob.Messages.Select(m => m.Text));
        Assert.All(bob.Messages, m => Assert.True(m.Mine));

        await ann.RefreshAsync();
        var friend = Assert.Single(ann.Friends);
        // Two messages sent while Ann's chat was closed count as two unread, and the shell's bell
        // reports them. Opening the chat reads them in the background, so the test waits until
        // both arrive and the count drops to zero, after which the shell shows no notice.
        Assert.Equal(2, friend.Unread);
        Assert.Equal("2 unread messages", main.BellText);
        await ann.OpenAsync(friend);
        await Until(() => ann.Messages.Count == 2 && friend.Unread == 0);
        Assert.False(main.HasNotice);

        ann.Draft = "yes!";
        await ann.SendAsync();
        // A tick without heartbeat is enough to bring Ann's reply into Bob's open chat, where it
        // is marked as not his.
        await bob.TickAsync(heartbeat: false);
        Assert.Equal("yes!", bob.Messages[^1].Text);
        Assert.False(bob.Messages[^1].Mine);
    });

    [Fact]
    public Task ARemovedFriendLeavesBothLists() => Run(async (ann, bob, _, _) =>
    {
        await Befriend(ann, bob);
        await ann.RemoveFriendAsync(Assert.Single(ann.Friends));
        Assert.Equal("Removed Bob from your friends.", ann.Message);
        Assert.Empty(ann.Friends);
        await bob.RefreshAsync();
        Assert.Empty(bob.Friends);
    });

    [Fact]
    public Task ABlockedPlayerIsDroppedUntilUnblocked() => Run(async (ann, bob, _, _) =>
    {
        await Befriend(ann, bob);
        // Blocking goes through AskBlock, which turns on the confirmation, and then
        // BlockSelectedAsync, which acts on SelectedFriend. Afterwards the chat closes and Bob
        // moves from Friends to Blocked.
        ann.SelectedFriend = ann.Friends[0];
        ann.AskBlock();
        Assert.True(ann.IsConfirmingBlock);
        await ann.BlockSelectedAsync();
        Assert.False(ann.HasChat);
        Assert.Empty(ann.Friends);
        Assert.Equal("Bob", Assert.Single(ann.Blocked).DisplayName);
        Assert.StartsWith("Blocked Bob.", ann.Message);
        // While Bob is blocked, his request is refused with a message and leaves no outgoing
        // entry. After the unblock, the same AddCode, still set, goes through; his message is
        // passed to Assert.True so it shows if it fails.
        bob.AddCode = ann.FriendCode;
        await bob.AddFriendAsync();
        Assert.NotNull(bob.Message);
        Assert.False(bob.HasOutgoing);

        await ann.UnblockAsync(ann.Blocked[0]);
        Assert.False(ann.HasBlocked);
        Assert.Equal("Unblocked Bob.", ann.Message);
        await bob.AddFriendAsync();
        Assert.True(bob.HasOutgoing, bob.Message);
    });

    [Fact]
    public Task AppearingOfflineAndSigningOffHidePresence() => Run(async (ann, bob, _, _) =>
    {
        await Befriend(ann, bob);
        // A tick with the default heartbeat is what makes Ann show as online to Bob here.
        await ann.TickAsync();
        await bob.RefreshAsync();
        Assert.True(bob.Friends[0].IsOnline);

        // Setting AppearOffline saves the choice without being awaited, so the test waits for the
        // confirming message before Bob refreshes. Turning it back off and ticking would show Ann
        // online again, so SignOffAsync is what hides her at the end.
        ann.AppearOffline = true;
        await Until(() => ann.Message == "Friends now see you as offline.");
        await bob.RefreshAsync();
        Assert.False(bob.Friends[0].IsOnline);

        ann.AppearOffline = false;
        await Until(() => ann.Message == "Friends can see when you're online again.");
        await ann.TickAsync();
        await ann.SignOffAsync();
        await bob.RefreshAsync();
        Assert.False(bob.Friends[0].IsOnline);
    });

    [Fact]
    public Task AGameInviteIsShownAndDeclined() => Run(async (ann, bob, main, server) =>
    {
        await Befriend(ann, bob);
        var annId = server.Store.FindByEmail("ann@example.com")!.Id;
        var bobId = server.Store.FindByEmail("bob@example.com")!.Id;
        // The invite is written straight into the server store under its Sync lock, addressed to
        // Ann, and it expires an hour after the store's clock. The shell's bell then announces it,
        // and declining clears both the invite list and the notice.
        lock (server.Store.Sync)
            server.Store.GameInvites.Add((annId, new LauncherGameInviteDto(Guid.NewGuid(), Guid.NewGuid(), "Space Game", bobId, "Bob",
                server.Store.Now, server.Store.Now.AddHours(1))));
        await ann.RefreshAsync();
        Assert.Equal("Bob invites you to play Space Game", main.BellText);
        await ann.DeclineInviteAsync(Assert.Single(ann.GameInvites));
        Assert.False(ann.HasGameInvites);
        Assert.Null(ann.NoticeText);
    });
}
