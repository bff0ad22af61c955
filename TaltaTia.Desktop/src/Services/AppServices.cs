/*
 * Holds the launcher's shared services and builds the default set in CreateDefault. That method
 * loads settings and tries to configure the AI provider, keeping the error message instead of
 * failing when the settings are bad. It clears stale private browser profiles and restores the
 * saved API session, then wires every service; the store pages and the updater both read through
 * the same API client. Parts that depend on the platform are chosen by operating system or by
 * whether the WebView2 runtime is present, and the nullable members stay null when a part is
 * unavailable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using TaltaTia.AI;
using TaltaTia.Desktop.Platform;
using TaltaTia.Updates;
using PellaRo.Core.AIIntegration;
using PellaRo.Core;
using PellaRo.Core.Profiles;

namespace TaltaTia.Desktop.Services;

/// <summary>
/// The launcher's services, constructed once in the composition root and handed to the shell
/// and its tabs.
/// </summary>
public sealed class AppServices
{
    /// <summary>
    /// Required members must be set in the object initializer, so the compiler rejects an
    /// AppServices that lacks any of them.
    /// </summary>
    public required DesktopSettings Settings { get; init; }
    public required TaltaTiaApiClient Api { get; init; }
    public required IBrowserEngine BrowserEngine { get; init; }
    public required PellaRoStorage BrowserStorage { get; init; }

    /// <summary>
    /// Optional services that may be null; consumers must handle their absence.
    /// </summary>
    public IPageContextSource? PageContext { get; init; }
    public IAiProvider? Ai { get; init; }
    /// <summary>
    /// Set instead of Ai when the AI settings could not be turned into a provider, holding the
    /// message to show.
    /// </summary>
    public string? AiConfigError { get; init; }

    /// <summary>
    /// The trailer player, hosted in WebView2. Null when the runtime isn't available.
    /// </summary>
    public ITrailerPlayerFactory? TrailerPlayer { get; init; }
    public required InstallManager Installs { get; init; }

    /// <summary>
    /// Decoded catalogue pages, shared by the store window and the home tab. Built after
    /// <see cref="Api"/> because it reads through it.
    /// </summary>
    public required StorePageCache StorePages { get; init; }

    /// <summary>
    /// Local detection of already-installed stores and launchers (Windows only). Lets the Library
    /// offer to use a game the user already has instead of a full download.
    /// </summary>
    public IExternalLibraryScanner? Externals { get; init; }

    /// <summary>
    /// The built-in showcase catalogue.
    /// </summary>
    public IReadOnlyList<ShowcaseGame> Showcase { get; init; } = Array.Empty<ShowcaseGame>();

    /// <summary>
    /// Ask the OS to open an external URL. Seam so a test can record a URL instead of handing it
    /// to the OS default browser.
    /// </summary>
    public Func<Uri, bool> OpenInSystemBrowser { get; set; } = SystemBrowser.Open;

    /// <summary>
    /// Where finished export files are saved, so the launcher can offer to show the file in its
    /// folder. A test redirects it and <see cref="ShowInFolder"/> so no real file is written or revealed.
    /// </summary>
    public string DownloadsFolder { get; set; } = DataExportFile.DownloadsFolder();

    /// <summary>
    /// Reveal a saved export in the platform file manager. Overridable, so a test records a
    /// file instead of shelling out.
    /// </summary>
    public Action<string> ShowInFolder { get; set; } = DataExportFile.ShowInExplorer;

    /// <summary>The in-place updater.</summary>
    public LauncherUpdater? Updater { get; init; }

    public static AppServices CreateDefault()
    {
        DesktopSettings settings = DesktopSettings.Load();

        IAiProvider? provider = null;
        string? aiConfigError = null;
        try
        {
            // Timeout.InfiniteTimeSpan removes HttpClient's 100-second default, so a slow model
            // reply is not cut off. A malformed AiEndpoint makes new Uri throw UriFormatException,
            // which is caught below along with the provider's own rejection.
            provider = new OllamaCompatibleProvider(new HttpClient { Timeout = Timeout.InfiniteTimeSpan }, new AiProviderOptions
            {
                Endpoint = new Uri(settings.AiEndpoint),
                Model = settings.AiModel,
                AllowRemoteEndpoint = settings.AiAllowRemoteEndpoint,
            });
        }
        catch (Exception ex) when (ex is AiProviderException or UriFormatException)
        {
            // Startup continues with Ai left null and the message kept for display.
            aiConfigError = ex.Message;
        }

        PellaRoStorage storage = PellaRoStorage.Default();
        storage.CleanupStalePrivateProfiles();

        // Only Windows gets a session file under the launcher data root; other systems use a
        // MemorySessionStore.
        ISessionStore sessionStore = OperatingSystem.IsWindows()
            ? new DpapiSessionStore(Path.Combine(DesktopSettings.LauncherDataRoot, "session.dat"))
            : new MemorySessionStore();

        // One HttpClient with a six-hour timeout serves every call through this client; pinned
        // keys are kept in trusted-keys.json under the launcher data root.
        TaltaTiaApiClient api = new(
            new HttpClient
            {
                BaseAddress = new Uri(settings.ApiBaseUrl),
                Timeout = TimeSpan.FromHours(6),
            },
            sessionStore,
            new FileKeyPinStore(Path.Combine(DesktopSettings.LauncherDataRoot, "trusted-keys.json")));
        // The session is restored before the services are built, so every consumer starts with the
        // restored sign-in state.
        api.RestoreSession();

        // StorePages and Updater receive the same api instance, so they share its session.
        AppServices services = new()
        {
            Settings = settings,
            Api = api,
            Installs = new InstallManager(DesktopSettings.GamesRoot),
            StorePages = new StorePageCache(api, Path.Combine(DesktopSettings.LauncherDataRoot, "StorePages")),
            Externals = OperatingSystem.IsWindows() ? new LocalExternalLibraryScanner() : null,
            BrowserEngine = CreateBrowserEngine(),
            BrowserStorage = storage,
            PageContext = CreatePageContextSource(),
            Ai = provider,
            AiConfigError = aiConfigError,
            Showcase = ShowcaseCatalog.Load(ShowcaseCatalog.DefaultRoot),
            TrailerPlayer = CreateTrailerPlayer(),
            Updater = new LauncherUpdater(api, LauncherUpdater.BuiltInKeys(), AppContext.BaseDirectory,
                LauncherUpdater.RunningVersion())
            {
                // The hand-off command only exists on Windows.
                Apps = OperatingSystem.IsWindows() ? AppsEntry.ForThisProcess() : null,
            },
        };
        return services;
    }

    /// <summary>
    /// Always the Windows WebView2 engine; no operating-system check is made here.
    /// </summary>
    private static IBrowserEngine CreateBrowserEngine()
        => new PellaRo.Platform.Windows.WebView2Engine();

    private static ITrailerPlayerFactory? CreateTrailerPlayer()
    {
        // Without the WebView2 runtime, TrailerPlayer stays null.
        if (!WebView2TrailerPlayerFactory.IsRuntimeAvailable())
        {
            return null;
        }

        return new WebView2TrailerPlayerFactory();
    }

    private static IPageContextSource? CreatePageContextSource()
        => new PellaRo.Platform.Windows.WebView2PageContextSource();
}
