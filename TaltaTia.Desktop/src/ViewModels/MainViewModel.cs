/*
 * Builds every section's view model once and links them through callbacks and events. Go switches
 * the visible page by finding the page's nav entry and either selecting it or, when it is already
 * selected, putting the section page back over a game detail page. Store pages can be opened from
 * the catalogue, from search or as developer previews, and each one gets an action bar from
 * StoreActionAsync. For paid games that bar starts a browser checkout and then polls the order in
 * the background until it settles or the watch limit passes. The bell combines the Updates and
 * Friends notices, and one cancellation source links StartBackgroundWork to DisposeAsync.
 */
using System.Collections.ObjectModel;
using TaltaTia.Contracts;
using TaltaTia.Desktop.Services;
using TaltaTia.Desktop.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TaltaTia.Desktop.ViewModels;

public sealed partial class MainViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Setting this runs OnSelectedNavChanged, which swaps CurrentPage and activates the new page.
    /// </summary>
    [ObservableProperty] private NavItem? selectedNav;
    /// <summary>
    /// Usually the selected entry's page, but ShowPage puts a GameDetailViewModel here while
    /// SelectedNav still points at the section that opened it.
    /// </summary>
    [ObservableProperty] private ViewModelBase? currentPage;
    [ObservableProperty] private string currentTitle = "";
    [ObservableProperty] private string globalSearch = "";
    /// <summary>
    /// Cancelled only in DisposeAsync; its token goes to both background loops in
    /// StartBackgroundWork.
    /// </summary>
    private readonly CancellationTokenSource _background = new();

    /// <summary>
    /// How often a still-pending payment is asked about. Internal so tests aren't held back by it.
    /// </summary>
    internal TimeSpan OrderPollInterval { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How long TaltaTia keeps asking about a payment before it stops waiting for confirmation.
    /// </summary>
    internal TimeSpan OrderWatchLimit { get; set; } = TimeSpan.FromMinutes(65);

    public AppServices Services { get; }

    public MainViewModel(AppServices services)
    {
        Services = services;
        // The quick-ask callback switches to the assistant first and then forwards the prompt, so
        // the answer appears on the page now shown; Ai is assigned further down, but the lambda
        // reads it only when invoked.
        Home = new HomeViewModel(services, Go, prompt =>
        {
            Go(Ai);
            return Ai.AskQuickAsync(prompt);
        });
        // Showcase tiles go straight to ShowGame, while the second callback opens the full store
        // page by slug through OpenCatalogGameAsync.
        Store = new StoreViewModel(services, ShowGame, g => OpenCatalogGameAsync(g.Slug));
        // Construction order matters: Downloads, Browser, Library and Updates must exist before
        // Library, Ai, Updates and Settings receive them, or those would be handed null.
        Downloads = new DownloadsViewModel();
        Library = new LibraryViewModel(services, Downloads);
        HitList = new HitListViewModel(services, OpenCatalogGameAsync);
        Studio = new DeveloperStudioViewModel(services, PreviewStorePageAsync);
        Integrations = new IntegrationsViewModel(services);
        Browser = new BrowserViewModel(services);
        Ai = new AiViewModel(services, Browser);
        Profile = new ProfileViewModel(services);
        Updates = new UpdatesViewModel(services, Library);
        Settings = new SettingsViewModel(services, Updates);
        Friends = new FriendsViewModel(services, () => Go(Profile),
            (gameId, inviteId) => Library.JoinInviteAsync(gameId, inviteId));
        Community = new CommunityViewModel(services, () => Go(Profile));
        // Only these two property names feed the bell, so other changes on Friends or Updates
        // don't re-raise HasNotice and BellText.
        Friends.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Friends.NoticeText)) RaiseNotices(); };
        Updates.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Updates.BellText)) RaiseNotices(); };
        Profile.ProfileSaved += (_, _) =>
        {
            // A saved profile is the right moment to learn who we are.
            if (Friends.IsLoaded) _ = Friends.RefreshAsync();
            Community.NeedsName = false;
        };
        Browser.AskAiRequested += (_, _) => Go(Ai);
        // The account footer always shows who's signed in.
        services.Api.SessionChanged += (_, _) => UpdateAccount();
        // Called once here so the footer is filled before any session change is raised.
        UpdateAccount();
        Nav = new[] {
            new NavItem("GAMING", "Home", Icons.Home, Home),
            new NavItem("GAMING", "Store", Icons.Store, Store),
            new NavItem("GAMING", "Library", Icons.Library, Library),
            new NavItem("GAMING", "Hit List", Icons.Target, HitList),
            new NavItem("GAMING", "Downloads", Icons.Download, Downloads),
            new NavItem("GAMING", "Friends", Icons.Friends, Friends),
            new NavItem("GAMING", "Community", Icons.Community, Community),
            new NavItem("INTEGRATED APPLICATIONS", "PellaRo", Icons.Browser, Browser),
            new NavItem("INTEGRATED APPLICATIONS", "TaltaTia AI", Icons.Ai, Ai),
            new NavItem("DEVELOPMENT", "Developer Studio", Icons.Code, Studio),
            new NavItem("ACCOUNT", "Profile", Icons.Profile, Profile),
            new NavItem("ACCOUNT", "Settings", Icons.Settings, Settings),
            new NavItem("ACCOUNT", "Integrations", Icons.Link, Integrations),
        };
        // Sets ShowHeader on the first entry of each run of equal sections. For example, Home gets
        // a header, Store does not, and PellaRo does because its section differs from GAMING.
        Nav = Nav.Select((n, i) => n with { ShowHeader = i == 0 || Nav[i - 1].Section != n.Section }).ToList();
        // GroupBy keeps keys in order of first appearance, so the sections come out as GAMING,
        // INTEGRATED APPLICATIONS, DEVELOPMENT, ACCOUNT.
        Sections = new ObservableCollection<NavSection>(Nav.GroupBy(n => n.Section)
            .Select(g => new NavSection(g.Key, g.ToList())));
        Home.Tiles = new[] {
            new HomeTile("Store", "Browse games", Icons.Gamepad, false, new RelayCommand(() => Go(Store))),
            new HomeTile("Library", "Your games", Icons.Library, false, new RelayCommand(() => Go(Library))),
            new HomeTile("PellaRo", "Browse the web", Icons.Browser, false, new RelayCommand(() => Go(Browser))),
            new HomeTile("Profile", "Account", Icons.Profile, true, new RelayCommand(() => Go(Profile))),
            new HomeTile("Settings", "Launcher & services", Icons.Settings, false, new RelayCommand(() => Go(Settings))),
            new HomeTile("TaltaTia AI", "Ask anything", Icons.Ai, true, new RelayCommand(() => Go(Ai))),
        };
        // This runs OnSelectedNavChanged, which sets and activates Home, so Nav and every page
        // must already be built.
        SelectedNav = Nav[0];
    }

    public HomeViewModel Home { get; }
    public StoreViewModel Store { get; }
    public LibraryViewModel Library { get; }
    public HitListViewModel HitList { get; }
    public DownloadsViewModel Downloads { get; }
    public DeveloperStudioViewModel Studio { get; }
    public IntegrationsViewModel Integrations { get; }
    public BrowserViewModel Browser { get; }
    public AiViewModel Ai { get; }
    public ProfileViewModel Profile { get; }
    public SettingsViewModel Settings { get; }
    public UpdatesViewModel Updates { get; }
    public IReadOnlyList<NavItem> Nav { get; }
    public FriendsViewModel Friends { get; }
    public CommunityViewModel Community { get; }
    public ObservableCollection<NavSection> Sections { get; }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // The trimmed query is written into Store before navigating and loading, so LoadAsync uses
        // the new search.
        Store.Search = GlobalSearch.Trim();
        Go(Store);
        await Store.LoadAsync();
    }

    [RelayCommand] private void OpenProfile() => Go(Profile);

    /// <summary>
    /// The topbar bell jumps to whatever needs a decision first: a waiting launcher update
    /// outranks a party invite, which outranks a game notice.
    /// </summary>
    [RelayCommand]
    private void OpenNotices()
    {
        // The game notice is cleared on the way to Downloads, so the bell stops pointing there
        // after one visit; an update or friend notice is not cleared here.
        if (Updates.IsReady) Go(Settings);
        else if (Friends.HasNotice) Go(Friends);
        else if (Updates.GameNotice != null) { Updates.GameNotice = null; Go(Downloads); }
    }

    public bool HasNotice => Updates.HasNotice || Friends.HasNotice;
    /// <summary>
    /// Friends' notice leads unless an update is ready. With no update ready and a friend notice
    /// "A", Updates.HasNotice true with BellText "B" gives "A. B", and Updates.HasNotice false
    /// gives just "A". Once Updates.IsReady is true, only Updates.BellText shows.
    /// </summary>
    public string BellText => !Updates.IsReady && Friends.NoticeText != null
        ? !Updates.HasNotice ? Friends.NoticeText
            : Friends.NoticeText + ". " + Updates.BellText
        : Updates.BellText;

    /// <summary>
    /// HasNotice and BellText are computed properties, so bindings refresh only when these
    /// notifications are raised.
    /// </summary>
    private void RaiseNotices()
    {
        OnPropertyChanged(nameof(HasNotice));
        OnPropertyChanged(nameof(BellText));
    }

    /// <summary>
    /// The work that should not wait for a tab to be opened: keeping the launcher current even
    /// when the player never opens Settings, and keeping the friends side running.
    /// </summary>
    public void StartBackgroundWork()
    {
        // Both are started without being awaited and receive the token that DisposeAsync cancels.
        Updates.RunBackgroundAsync(_background.Token);
        Friends.RunBackgroundAsync(_background.Token);
    }

    [ObservableProperty] private string accountName = "";
    [ObservableProperty] private string accountStatus = "";
    [ObservableProperty] private string accountInitial = "?";

    private void UpdateAccount()
    {
        string? email = Services.Api.Email;
        // The name is the part before '@' and the initial is the email's first character
        // upper-cased, so a local part "player" gives "player" and "P".
        AccountName = email == null ? "Not signed in" : email.Split('@')[0];
        AccountStatus = email == null ? "Sign in to TaltaTia" : "TaltaTia account";
        AccountInitial = email == null ? "?" : char.ToUpperInvariant(email[0]).ToString();
    }

    public void ShowGame(ShowcaseGame game) => ShowPage(game, null, Store);

    /// <summary>
    /// Selects the section first and then replaces CurrentPage with the detail page, so the section
    /// stays highlighted. The detail page's back callback calls Go on the same section, and because
    /// SelectedNav is unchanged, Go restores the section page directly.
    /// </summary>
    private void ShowPage(ShowcaseGame game, PageActionViewModel? action, ViewModelBase section,
        Func<Task>? community = null, HitListToggleViewModel? hitList = null)
    {
        Go(section);
        var page = new GameDetailViewModel(game, Services.TrailerPlayer, () => Go(section), action)
        {
            OpenCommunity = community, HitList = hitList,
        };
        CurrentPage = page;
        CurrentTitle = game.Title;
        // Activation is not awaited, so the page appears before it finishes loading.
        _ = page.ActivateAsync();
    }

    /// <summary>
    /// Opens a game's store page from anywhere in the app with nothing but its slug, by
    /// fetching its real store page.
    /// </summary>
    public async Task OpenCatalogGameAsync(string slug)
    {
        // The fetch, preparation and action building all run before anything is shown, so an
        // exception in any step leaves the current page unchanged.
        var detail = await Services.Api.GetGameAsync(slug);
        var game = await Services.StorePages.PrepareAsync(detail);
        var action = await StoreActionAsync(detail);
        // The Hit List toggle is built after the action because it reads and watches the action's
        // label.
        ShowPage(game, action, Store, () => OpenCommunityAsync(detail.Id),
            await HitListToggleAsync(detail, action));
    }

    /// <summary>
    /// The Hit List toggle shown beside a store page's buy button — for someone who has not
    /// bought the game (a library game's page has other things to say) and a server that has a
    /// Hit List at all. Starts on when the game is already wanted; absent when Hit List is down.
    /// </summary>
    internal async Task<HitListToggleViewModel?> HitListToggleAsync(GameDetailDto g, PageActionViewModel action)
    {
        // Returns no toggle for a signed-out player or an already-owned game. A failed Hit List
        // fetch also gives no toggle rather than an error.
        if (!Services.Api.IsSignedIn || action.Label == "In your library") return null;
        bool added;
        try { added = (await Services.Api.GetHitListAsync()).Any(h => h.Game.Id == g.Id); }
        catch (ApiException) { return null; }
        // The callback adds or removes the game on the server according to the state it is passed.
        var toggle = new HitListToggleViewModel(added, async add =>
        {
            if (add) await Services.Api.AddToHitListAsync(g.Id);
            else await Services.Api.RemoveFromHitListAsync(g.Id);
        });
        // Once the game is in the library, the toggle goes.
        action.PropertyChanged += (_, e) =>
        {
            // Watches the same action bar, so a claim or a paid order settling while the page is
            // open hides the toggle.
            if (e.PropertyName == nameof(PageActionViewModel.Label) && action.Label == "In your library")
                toggle.IsVisible = false;
        };
        return toggle;
    }

    /// <summary>
    /// Opens the game's community hub, switching to the Community section first.
    /// </summary>
    public async Task OpenCommunityAsync(Guid gameId)
    {
        // Switches section before loading so the hub opens inside Community.
        Go(Community);
        await Community.OpenHubByIdAsync(gameId);
    }

    /// <summary>
    /// Opens a developer's own title even before it is published, with a bar that says so —
    /// an unpublished game's store page is a preview, and the player has to be able to tell the
    /// difference from the real thing.
    /// </summary>
    public async Task PreviewStorePageAsync(Guid gameId)
    {
        var detail = await Services.Api.GetDeveloperGameAsync(gameId);
        // allowUnpublished lets an unpublished title be prepared, and the action is built without
        // a click handler, so the bar only informs.
        var game = await Services.StorePages.PrepareAsync(detail, allowUnpublished: true);
        var action = new PageActionViewModel(
            detail.IsPublished ? "Live in the store" : "Preview: not published yet",
            "This is how players see your page. Edit it in Developer Studio.");
        // Studio is the section, so going back returns to Developer Studio.
        ShowPage(game, action, Studio);
    }

    /// <summary>
    /// The bar on a catalogue game's own store page: what this player can do about it right now.
    /// <para>
    /// A free game can be added straight away. A paid one waits on a real purchase, which the
    /// store server still has to confirm: TaltaTia never grants ownership locally.
    /// </para>
    /// </summary>
    internal async Task<PageActionViewModel> StoreActionAsync(GameDetailDto g)
    {
        // Shared by every "In your library" state; it only switches to Library.
        Func<PageActionViewModel, Task> inLibrary = _ => { Go(Library); return Task.CompletedTask; };
        // Paid games branch off before the sign-in and library checks below, which PaidActionAsync
        // repeats after its own for-sale check.
        if (!g.IsFree) return await PaidActionAsync(g, inLibrary, "Install and play it from your Library.");

        if (!Services.Api.IsSignedIn)
            return new PageActionViewModel("Sign in to add: Free",
                "Free games are added to your TaltaTia account.",
                _ => { Go(Profile); return Task.CompletedTask; });

        // A failed library fetch falls through to the claim offer.
        try
        {
            var library = await Services.Api.GetLibraryAsync();
            if (library.Any(e => e.GameId == g.Id))
                return new PageActionViewModel("In your library",
                    "Install and play it from your Library.", inLibrary);
        }
        catch (ApiException) { /* carry on: worst case the player asks again and is told then */ }

        string note = g.HasBuild
            ? "Free to keep. It's added to your TaltaTia library."
            : "Free. The developer hasn't released a build yet; you can add it now.";
        // A 409 Conflict from the claim ends in the same owned state as success. Any other
        // ApiException keeps the Add button and shows the server's message as the note.
        return new PageActionViewModel("Add to library: Free", note, async a =>
        {
            try
            {
                await Services.Api.ClaimGameAsync(g.Id);
                a.Set("In your library", "Install and play it from your Library.", inLibrary);
            }
            catch (ApiException ex) when (ex.Status == System.Net.HttpStatusCode.Conflict)
            {
                a.Set("In your library", "Install and play it from your Library.", inLibrary);
            }
            catch (ApiException ex)
            {
                a.Note = ex.Message;
            }
        });
    }

    private async Task<PageActionViewModel> PaidActionAsync(GameDetailDto g,
        Func<PageActionViewModel, Task> inLibrary, string libraryNote)
    {
        // Formatted once and reused in every label and note below.
        string price = PriceRules.Format(g.PriceMinor, g.Currency);
        // A positive price is still shown when the game isn't for sale, and a zero price says none
        // is set. Neither case gets a click handler.
        if (!g.ForSale)
            return new PageActionViewModel("Not for sale yet",
                g.PriceMinor > 0
                    ? price + ". This store server isn't selling it yet. Ownership is only ever granted by the store server."
                    : "The developer hasn't set a price yet.");
        if (!Services.Api.IsSignedIn)
            return new PageActionViewModel($"Sign in to buy: {price}",
                "Purchases belong to your TaltaTia account.",
                _ => { Go(Profile); return Task.CompletedTask; });

        try
        {
            var library = await Services.Api.GetLibraryAsync();
            if (library.Any(e => e.GameId == g.Id))
                return new PageActionViewModel("In your library", libraryNote, inLibrary);
        }
        catch (ApiException) { /* carry on: worst case the customer asks again and is told then */ }

        // Declared before it is assigned so the lambda can refer to itself. offerAgain puts buy
        // back as the click handler, which lets the player retry after a cancel, a failure or a
        // timeout.
        Func<PageActionViewModel, Task>? buy = null;
        buy = async a =>
        {
            OrderDto session;
            try
            {
                // Only a Conflict whose message contains "library" counts as owned. Other
                // conflicts and errors show the message and keep Buy as the action.
                session = await Services.Api.StartCheckoutAsync(g.Id);
            }
            catch (ApiException ex) when (ex.Status == System.Net.HttpStatusCode.Conflict
                                          && ex.Message.Contains("library"))
            {
                // The customer already owns this, so "Buy" has nothing left to say.
                a.Set("In your library", libraryNote, inLibrary);
                return;
            }
            catch (ApiException ex)
            {
                a.Note = ex.Message;
                return;
            }

            // The session URL comes from the server, and is then handed to the customer's
            // default browser. Open only an https link, so a misbehaving server can never
            // launch anything else on their machine.
            if (!Services.Api.IsSafeCheckoutUrl(session.CheckoutUrl))
            {
                a.Note = "The server sent a checkout link TaltaTia won't open (it must be https).";
                return;
            }
            // The button becomes Reopen checkout, which reopens this same URL. If the browser
            // didn't start, the note shows the link instead.
            var url = new Uri(session.CheckoutUrl);
            bool opened = Services.OpenInSystemBrowser(url);
            a.Set("Reopen checkout",
                opened
                    ? $"Waiting for your payment of {price} in your browser. This page updates when the payment is confirmed."
                    : $"Couldn't start your browser. Open this link to pay: {url}",
                _ => { Services.OpenInSystemBrowser(url); return Task.CompletedTask; });

            // Polling is not awaited, so this click returns at once. Until the order settles, a
            // further click only reopens the URL and does not start a new checkout.
            _ = WatchOrderAsync(session.Id, a, () =>
                    a.Set($"Buy: {price}",
                        "You pay on the payment provider's secure page in your browser. " +
                        "TaltaTia never sees your card details.", buy),
                inLibrary, libraryNote);
        };
        return new PageActionViewModel($"Buy: {price}",
            "You pay on the payment provider's secure page in your browser. " +
            "TaltaTia never sees your card details.", buy);
    }

    private async Task WatchOrderAsync(Guid orderId, PageActionViewModel a, Action offerAgain,
        Func<PageActionViewModel, Task> inLibrary, string libraryNote)
    {
        // Uses UTC wall-clock time. With the defaults of 2 s and 65 min, that is at most about
        // 1950 polls, each made after waiting one interval.
        var until = DateTime.UtcNow + OrderWatchLimit;
        while (DateTime.UtcNow < until)
        {
            await Task.Delay(OrderPollInterval);
            OrderDto order;
            // A failed request just waits for the next round, and any status not handled below
            // keeps the loop polling.
            try { order = await Services.Api.GetOrderAsync(orderId); }
            catch (ApiException) { continue; }
            switch (order.Status)
            {
                case "paid":
                    a.Set("In your library", "Payment confirmed. " + libraryNote, inLibrary);
                    return;
                case "cancelled":
                    // offerAgain comes first because Set writes its own note; the message set
                    // after it is what the player sees.
                    offerAgain();
                    a.Note = "Checkout cancelled. Nothing was charged.";
                    return;
                case "failed":
                case "refunded":
                    offerAgain();
                    a.Note = "The payment didn't go through. Nothing was added to your library.";
                    return;
            }
        }
        // Reached only when the limit passes with no settled status. The player can start a new
        // purchase, and the note points to the library.
        offerAgain();
        a.Note = "Still waiting for the payment. If you paid, the game appears in your library " +
                 "once the payment provider confirms it.";
    }

    public void Go(ViewModelBase page)
    {
        // Pages are matched by reference, so a page with no nav entry, such as a detail page, is
        // ignored.
        var nav = Nav.FirstOrDefault(n => ReferenceEquals(n.Page, page));
        if (nav == null) return;
        // Re-assigning the same entry would not raise OnSelectedNavChanged, so the section page is
        // put back here by hand, for example when returning from a game page to Store. This path
        // does not call ActivateAsync again.
        if (ReferenceEquals(SelectedNav, nav))
        {
            if (!ReferenceEquals(CurrentPage, nav.Page)) { CurrentPage = nav.Page; CurrentTitle = nav.Title; }
        }
        else
            SelectedNav = nav;
    }

    [RelayCommand]
    private void Navigate(NavItem item) => Go(item.Page);

    partial void OnSelectedNavChanged(NavItem? value)
    {
        // A null selection leaves the current page as is. Friends is deactivated whenever any
        // other section is selected, even if Friends was not the previous page.
        if (value == null) return;
        // Friends is told when the player is elsewhere.
        if (!ReferenceEquals(value.Page, Friends)) Friends.Deactivate();
        CurrentPage = value.Page;
        CurrentTitle = value.Title;
        _ = value.Page.ActivateAsync();
    }

    public async ValueTask DisposeAsync()
    {
        // Cancels the background loops first, then awaits the Friends sign-off and the browser
        // disposal in that order.
        _background.Cancel();
        await Friends.SignOffAsync();
        await Browser.DisposeAsync();
    }
}
