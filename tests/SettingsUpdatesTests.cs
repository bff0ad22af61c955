/*
 * Tests the settings panel and the launcher's self-update through the main view model that
 * AppHarness builds. The settings tests change addresses and update preferences, call Save, and
 * read the file back with DesktopSettings.Load. A refused address must leave no file at all. The
 * update tests build an installed 1.0.0 layout on disk and an in-memory Feed holding a 1.1.0
 * release signed with a fresh P-256 key, then give both to a LauncherUpdater. A matching release
 * must be staged into app-1.1.0, reusing the unchanged file. A release for another platform, or
 * one signed by an untrusted key, must be refused before any file is fetched.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using TaltaTia.Contracts;
using TaltaTia.Desktop.Services;

namespace TaltaTia.Tests;

public class SettingsUpdatesTests
{
    [Fact]
    public Task Settings_are_saved_and_read_back() => AppHarness.Ui(async () =>
    {
        using var h = new AppHarness();
        var vm = h.Main();
        var s = vm.Settings;
        s.ApiBaseUrl = "https://api.example.test/";
        s.AiEndpoint = "http://localhost:11500";
        s.BrowserHomeUrl = "https://start.example.test/";
        vm.Updates.Channel = "beta";
        vm.Updates.AutoUpdateGames = false;
        // Save both writes the file and reports through Message, so the message is checked before
        // the file is read back.
        s.Save();
        Assert.StartsWith("Saved.", s.Message);

        // The second argument answers null for any name it is given.
        var saved = DesktopSettings.Load(DesktopSettings.FilePath, _ => null);
        // The expected and actual values are compared as one five-field tuple, so a failure shows
        // every field side by side.
        Assert.Equal(("https://api.example.test/", "http://localhost:11500", "https://start.example.test/", "beta", false),
            (saved.ApiBaseUrl, saved.AiEndpoint, saved.BrowserHomeUrl, saved.UpdateChannel, saved.AutoUpdateGames));
        await vm.DisposeAsync();
    });

    [Fact]
    public Task Saving_another_setting_keeps_the_environment_overrides_out_of_the_file() => AppHarness.Ui(async () =>
    {
        using var h = new AppHarness();
        var vm = h.Main();
        // Only BrowserHomeUrl changes here, yet the saved file must still hold the default API
        // address and the AiEndpoint of a fresh DesktopSettings, not the values the running
        // settings carry.
        vm.Settings.BrowserHomeUrl = "https://start.example.test/";
        vm.Settings.Save();

        var saved = DesktopSettings.Load(DesktopSettings.FilePath, _ => null);
        Assert.Equal((DesktopSettings.DefaultApiBaseUrl, new DesktopSettings().AiEndpoint, "https://start.example.test/"),
            (saved.ApiBaseUrl, saved.AiEndpoint, saved.BrowserHomeUrl));
        await vm.DisposeAsync();
    });

    /// <summary>
    /// Each row breaks only the scheme: http for the API address, which must be https, and ftp for
    /// the AI endpoint, which must be http or https.
    /// </summary>
    [Theory]
    [InlineData("ApiBaseUrl", "http://store.example.test/", "API address must start with https://")]
    [InlineData("AiEndpoint", "ftp://localhost/", "AI endpoint must be an http(s) address.")]
    public Task A_refused_address_writes_nothing(string field, string value, string message) => AppHarness.Ui(async () =>
    {
        using var h = new AppHarness();
        var vm = h.Main();
        // The property is found by name through reflection, so a row naming a property that does
        // not exist fails here on the null-forgiving lookup.
        vm.Settings.GetType().GetProperty(field)!.SetValue(vm.Settings, value);
        vm.Settings.Save();
        Assert.StartsWith(message, vm.Settings.Message);
        // The file's absence shows that the refused Save wrote nothing, not even the unchanged
        // fields.
        Assert.False(File.Exists(DesktopSettings.FilePath));
        await vm.DisposeAsync();
    });

    /// <summary>A launcher release feed held in memory, counting the files fetched from it.</summary>
    private sealed class Feed(LauncherReleaseDto release, Dictionary<string, byte[]> files) : ILauncherReleaseSource
    {
        /// <summary>
        /// Records each requested hash in call order, so a test can see which files were downloaded
        /// and that a refused release fetched none.
        /// </summary>
        public List<string> Fetched { get; } = [];
        /// <summary>
        /// Returns the same release whatever channel and platform are asked for, so any platform
        /// check must happen in the updater.
        /// </summary>
        public Task<LauncherReleaseDto?> GetLatestLauncherReleaseAsync(string channel, string platform, CancellationToken ct = default) =>
            Task.FromResult<LauncherReleaseDto?>(release);
        public Task<BuildFileDownload> OpenLauncherFileAsync(Guid releaseId, string sha256, long offset, CancellationToken ct)
        {
            Fetched.Add(sha256);
            // Resumes from offset by slicing the stored bytes: offset 4 into the 14-byte "launcher
            // 1.1.0" yields the last 10 bytes. An unknown hash throws KeyNotFoundException.
            return Task.FromResult(new BuildFileDownload(new MemoryStream(files[sha256][(int)offset..]), offset, new HttpResponseMessage()));
        }
    }

    /// <summary>
    /// The length and lowercase hex SHA-256 here are the same form Feed uses as its dictionary
    /// keys.
    /// </summary>
    private static BuildFileDto Entry(string path, byte[] bytes) => new(path, bytes.Length, Convert.ToHexStringLower(SHA256.HashData(bytes)));

    /// <summary>An installed 1.0.0 (stub at the root, app-1.0.0 beside it) and a 1.1.0 release, signed with <paramref name="signer"/>.</summary>
    private static (string Root, Feed Feed) Install(string dir, ECDsa signer, string platform = "win-x64")
    {
        var root = Path.Combine(dir, "Installs");
        var app = Directory.CreateDirectory(Path.Combine(root, "app-1.0.0")).FullName;
        File.WriteAllText(Path.Combine(root, "TaltaTia.exe"), "stub");
        File.WriteAllText(Path.Combine(app, "TaltaTia.exe"), "launcher 1.0.0");
        File.WriteAllText(Path.Combine(app, "data.bin"), "unchanged");
        // The new data.bin bytes equal the installed file's text, so its hash matches and the
        // updater can reuse it instead of fetching it.
        byte[] exe = Encoding.UTF8.GetBytes("launcher 1.1.0"), data = Encoding.UTF8.GetBytes("unchanged");
        // Signature and KeyId start empty and are filled only after signing.
        var r = new LauncherReleaseDto(Guid.NewGuid(), "1.1.0", "stable", platform, "TaltaTia.exe", "Fixes.",
            [Entry("TaltaTia.exe", exe), Entry("data.bin", data)], "", "", DateTime.UtcNow);
        var key = LauncherReleases.PublicKeyOf(signer);
        // The signature is computed over the canonical bytes of the record while Signature and
        // KeyId are still empty. The with-expression then sets both fields.
        r = r with { Signature = LauncherReleases.Sign(LauncherReleases.CanonicalBytes(r), signer), KeyId = key.KeyId };
        // Zip pairs each file entry with its bytes in list order, giving a map from hash to
        // content.
        return (root, new Feed(r, r.Files.Zip([exe, data]).ToDictionary(p => p.First.Sha256, p => p.Second)));
    }

    [Fact]
    public Task A_signed_update_is_checked_downloaded_and_restarted_into() => AppHarness.Ui(async () =>
    {
        using var h = new AppHarness();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var (root, feed) = Install(h.DataDir, key);
        ProcessStartInfo? started = null;
        // The only trusted key is the public half of the signing key, and the running launcher is
        // the 1.0.0 folder.
        var updater = new LauncherUpdater(feed, [LauncherReleases.PublicKeyOf(key)], Path.Combine(root, "app-1.0.0"), "1.0.0")
        {
            StartProcess = psi => { started = psi; return true; },
        };
        var vm = h.Main(h.Services(updater));
        var shutDown = false;
        vm.Updates.ShutdownForRestart = () => shutDown = true;

        Assert.True(vm.Updates.CanCheck);
        // CheckNowAsync returns true here once the release is verified, downloaded and staged.
        Assert.True(await vm.Updates.CheckNowAsync());
        Assert.Equal("launcher 1.1.0", File.ReadAllText(Path.Combine(root, "app-1.1.0", "TaltaTia.exe")));
        Assert.Equal("1.1.0", vm.Updates.ReadyVersion);
        // Entry is used only for its hash, so the "x" path does not matter. A single fetch of the
        // new exe shows that data.bin was copied locally.
        Assert.Equal(Entry("x", Encoding.UTF8.GetBytes("launcher 1.1.0")).Sha256, feed.Fetched.Single());  // data.bin was reused
        Assert.True(vm.HasNotice);
        Assert.Contains("1.1.0", vm.BellText);

        // Restarting starts the stub at the install root, not the new app folder, with --wait-pid
        // first, and then calls ShutdownForRestart.
        vm.Updates.RestartNowCommand.Execute(null);
        Assert.Equal(Path.Combine(root, "TaltaTia.exe"), started!.FileName);
        Assert.Equal("--wait-pid", started.ArgumentList[0]);
        Assert.True(shutDown);
        await vm.DisposeAsync();
    });

    [Fact]
    public Task A_release_for_another_platform_or_key_is_refused() => AppHarness.Ui(async () =>
    {
        using var h = new AppHarness();
        // As shipped: no release key, so the panel says why it can't update.
        var shipped = h.Main();
        Assert.False(shipped.Updates.CanCheck);
        // The updater exists but is disabled, and its DisabledReason is shown as the panel's
        // status.
        Assert.Equal(shipped.Services.Updater!.DisabledReason, shipped.Updates.Status);
        await shipped.DisposeAsync();

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The first case is signed by the trusted key but names linux-x64. The second names
        // win-x64 but is signed by a key the updater does not trust.
        foreach (var (signer, platform, reason) in new[] { (key, "linux-x64", "another platform"), (other, "win-x64", "isn't signed") })
        {
            // Each case gets its own temporary folder, so a leftover app-1.1.0 from one case
            // cannot satisfy the other. The folder is deleted at the end of the loop.
            var dir = Directory.CreateTempSubdirectory("taltatia-upd-").FullName;
            var (root, feed) = Install(dir, signer, platform);
            var updater = new LauncherUpdater(feed, [LauncherReleases.PublicKeyOf(key)], Path.Combine(root, "app-1.0.0"), "1.0.0");
            var vm = h.Main(h.Services(updater));
            Assert.False(await vm.Updates.CheckNowAsync());
            Assert.Contains(reason, vm.Updates.Status);
            // An empty Fetched list shows that the refusal came before any download began.
            Assert.Empty(feed.Fetched);
            Assert.False(Directory.Exists(Path.Combine(root, "app-1.1.0")));
            await vm.DisposeAsync();
            Directory.Delete(dir, true);
        }
    });
}
