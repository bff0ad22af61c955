/*
 * Exercises the install layout against real folders under a per-test temp directory. A helper
 * builds a setup folder holding app files, a boot stub and a JSON setup file that records each
 * file's size and SHA-256 hash. The tests install that setup into a root and then check uninstall,
 * refusal of bad input, launch selection with fallback, cleanup and version parsing.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TaltaTia.Updates;

namespace TaltaTia.Tests;

public class UpdatesTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh temp folder, and
    /// Dispose deletes it afterwards.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("taltatia-layout").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    static LayoutFile Write(string dir, string path, string text)
    {
        var full = Path.Combine(dir, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
        // The size is the character count, which equals the UTF-8 byte count only because every
        // text in these tests is ASCII.
        return new LayoutFile(path, text.Length, Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))));
    }

    /// <summary>
    /// The app executable goes under "app-" plus the version, the stub sits at the setup root, and
    /// the setup file lists both groups with their hashes.
    /// </summary>
    string Setup(string version, string exeText = "game")
    {
        var setup = Path.Combine(_dir, "setup-" + version);
        var files = new List<LayoutFile> { Write(Path.Combine(setup, "app-" + version), LauncherLayout.AppExecutable, exeText) };
        var boot = new List<LayoutFile> { Write(setup, LauncherLayout.StubName, "stub") };
        File.WriteAllText(Path.Combine(setup, LauncherLayout.SetupFile), JsonSerializer.Serialize(new SetupInfo(version, files, boot)));
        return setup;
    }

    [Fact]
    public async Task Install_from_setup_then_uninstall_returns_the_owned_root_files()
    {
        var root = Path.Combine(_dir, "root");
        var app = await LauncherLayout.InstallAsync(Setup("0.5.1"), root);
        Assert.True(LauncherLayout.IsReady(app));
        Assert.True(LauncherLayout.IsInstallRoot(root));
        Assert.Equal([LauncherLayout.AppExecutable], (await LauncherLayout.ListAsync(app)).Select(f => f.Path));

        var owned = LauncherLayout.Uninstall(root);
        Assert.False(Directory.Exists(app));
        // After uninstall, the stub and install file are handed back to the caller as root-level
        // leftovers, in that order.
        Assert.Equal([Path.Combine(root, LauncherLayout.StubName), Path.Combine(root, LauncherLayout.InstallFile)], owned);
    }

    [Fact]
    public async Task Install_refuses_a_damaged_setup_and_a_foreign_folder()
    {
        var setup = Setup("0.5.1");
        // Rewriting the executable after its hash was recorded makes verification fail.
        File.WriteAllText(Path.Combine(setup, "app-0.5.1", LauncherLayout.AppExecutable), "tampered");
        await Assert.ThrowsAsync<InvalidDataException>(() => LauncherLayout.InstallAsync(setup, Path.Combine(_dir, "r1")));
        var foreign = Path.Combine(_dir, "foreign");
        Write(foreign, "notes.txt", "mine");
        // A target folder that already holds an unrelated file is refused with an IOException.
        await Assert.ThrowsAsync<IOException>(() => LauncherLayout.InstallAsync(Setup("0.5.2"), foreign));
    }

    [Fact]
    public async Task Launch_choice_counts_attempts_marks_bad_and_steps_back()
    {
        var root = Path.Combine(_dir, "root");
        var older = await LauncherLayout.InstallAsync(Setup("0.5.1"), root);
        var newer = await LauncherLayout.InstallAsync(Setup("0.6.0"), root);

        // The newest install is offered twice; on the third call, with no MarkStarted, it gets a
        // bad marker and 0.5.1 is chosen.
        Assert.Equal(newer, LauncherLayout.ChooseForLaunch(root));
        Assert.Equal(newer, LauncherLayout.ChooseForLaunch(root));
        Assert.Equal(older, LauncherLayout.ChooseForLaunch(root));   // 0.6.0 never started: bad
        Assert.True(File.Exists(Path.Combine(newer, LauncherLayout.BadMarker)));
        Assert.False(LauncherLayout.IsReady(newer));

        LauncherLayout.MarkStarted(older);
        for (int i = 0; i < 3; i++) Assert.Equal(older, LauncherLayout.ChooseForLaunch(root));
    }

    [Fact]
    public async Task Cleanup_keeps_running_newer_and_one_fallback()
    {
        var root = Path.Combine(_dir, "root");
        foreach (var v in new[] { "0.5.9", "0.5.10", "0.5.11", "0.5.12", "0.6.0" })
            await LauncherLayout.InstallAsync(Setup(v), root);
        Directory.CreateDirectory(Path.Combine(root, "app-0.5.8.partial"));
        Directory.CreateDirectory(Path.Combine(root, "app-0.7.0.partial"));

        // Running 0.5.12 keeps 0.6.0, 0.5.11 as the fallback and the newer 0.7.0 partial. It
        // removes 0.5.9, 0.5.10 and the 0.5.8 partial. The comparison is numeric, so 0.5.10 ranks
        // below 0.5.11.
        var removed = LauncherLayout.Cleanup(root, new Version(0, 5, 12)).Select(Path.GetFileName).Order();
        Assert.Equal(["app-0.5.10", "app-0.5.8.partial", "app-0.5.9"], removed);
        Assert.True(Directory.Exists(Path.Combine(root, "app-0.5.11")));
        Assert.True(Directory.Exists(Path.Combine(root, "app-0.7.0.partial")));
    }

    [Theory]
    [InlineData("0.5.12", true)]
    [InlineData("1.2.3.4", false)]
    [InlineData("+1.2.3", false)]
    [InlineData("1.123456.0", false)]
    public void Version_text_is_three_plain_numbers(string text, bool ok)
        => Assert.Equal(ok, LauncherLayout.ParseVersion(text) is not null);
}
