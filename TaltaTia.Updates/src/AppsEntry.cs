/*
 * Reads and writes one uninstall entry under HKEY_CURRENT_USER at KeyPath. ForThisProcess picks
 * that path, switching to the test hive only for an allowed environment value. Refresh and
 * Register write the entry for an install root. Read turns the values back into an Entry. Remove
 * deletes the key only when its InstallLocation matches. Every path comparison first goes through
 * Normalize, so separators and letter case do not split one install into two.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace TaltaTia.Updates;

/// <summary>The one Apps &amp; features entry the launcher owns.</summary>
[SupportedOSPlatform("windows")]
public sealed class AppsEntry
{
    public const string DefaultKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TaltaTiaLauncher";
    public const string DisplayName = "TaltaTia Launcher";

    /// <summary>
    /// The fixture override. An absolute path moves the whole entry, so a test
    /// run never writes a real Uninstall key. It has to point inside the
    /// isolated test hive — any other value would be a lever that lets a process
    /// run with a different user's permissions delete that user's entry.
    /// </summary>
    public const string TestKeyEnvironment = "TALTATIA_APPS_KEY";
    /// <summary>
    /// The trailing backslash makes a match require a subkey below the test root, so
    /// "Software\TaltaTiaTestsX" is rejected.
    /// </summary>
    const string TestKeyRoot = @"Software\TaltaTiaTests\";

    public AppsEntry(string keyPath = DefaultKey) => KeyPath = keyPath;

    public string KeyPath { get; }

    /// <summary>
    /// The entry a launcher acts on — the fixture key when, and only when, the
    /// environment names a path inside the isolated test hive.
    /// </summary>
    public static AppsEntry ForThisProcess()
    {
        var key = Environment.GetEnvironmentVariable(TestKeyEnvironment);
        // The prefix check ignores case. For example, "software\taltatiatests\run1" selects the
        // fixture key, while an unset, empty or outside value falls back to DefaultKey.
        return key is { Length: > 0 } && key.StartsWith(TestKeyRoot, StringComparison.OrdinalIgnoreCase)
            ? new AppsEntry(key) : new AppsEntry();
    }

    /// <summary>Null when nothing is registered.</summary>
    public Entry? Read()
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
        if (key is null) return null;
        // A missing or non-string value becomes "", so no Entry field is ever null.
        string Text(string name) => key.GetValue(name) as string ?? "";
        // EstimatedSize is only accepted when it comes back as an int, as a DWORD does; any other
        // kind reads as 0.
        return new Entry(
            Text("DisplayName"), Text("DisplayVersion"), Text("InstallLocation"),
            Text("UninstallString"), Text("QuietUninstallString"), Text("DisplayIcon"),
            key.GetValue("EstimatedSize") is int kb ? kb : 0, Text("InstallDate"));
    }

    /// <summary>Register (or repair) the entry for an install at <paramref name="root"/>.</summary>
    public void Register(string root, string version)
    {
        root = Normalize(root);
        var exe = Path.Combine(root, "TaltaTia.exe");
        // Read runs before any SetValue because the old InstallLocation and InstallDate are needed
        // below, and the writes overwrite them.
        var existing = Read();
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath, true)!;
        key.SetValue("DisplayName", DisplayName);
        key.SetValue("DisplayVersion", version);
        key.SetValue("Publisher", "TaltaTia");
        key.SetValue("DisplayIcon", $"{exe},0");
        key.SetValue("InstallLocation", root);
        key.SetValue("UninstallString", $"\"{exe}\" --uninstall");
        key.SetValue("QuietUninstallString", $"\"{exe}\" --uninstall --yes");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        key.SetValue("EstimatedSize", SizeKb(root), RegistryValueKind.DWord);
        // Keep the install date of the same install — no point rewriting it on
        // every launch just to get a newer date.
        var date = existing is not null && Same(existing.InstallLocation, root) && existing.InstallDate.Length == 8
            ? existing.InstallDate : DateTime.Now.ToString("yyyyMMdd");
        // The stored date survives only when the old location matches root and the value has eight
        // characters, the length of yyyyMMdd. Otherwise the local date is written.
        key.SetValue("InstallDate", date);
    }

    /// <summary>
    /// Register the entry for <paramref name="root"/> when it is an install the
    /// launcher built (<c>install.json</c> in its root). Returns false when it is
    /// not, or when another install already owns the entry.
    /// </summary>
    public bool Refresh(string root, string version)
    {
        root = Normalize(root);
        // The install.json marker is what separates a launcher-built install from any other
        // folder.
        if (!File.Exists(Path.Combine(root, "install.json"))) return false;
        // Another install may already own the entry — leave it rather than steal it.
        var existing = Read();
        // Refresh backs off only when an entry exists, names a different location, and that
        // location passes LauncherLayout.IsInstallRoot. An entry with an empty location is taken
        // over, since Same returns false for it.
        if (existing is not null && !Same(existing.InstallLocation, root) && LauncherLayout.IsInstallRoot(existing.InstallLocation)) return false;
        Register(root, version);
        return true;
    }

    /// <summary>
    /// Remove the entry, but only when it names this install — an entry that something
    /// else wrote after this one is not ours to delete.
    /// </summary>
    public bool Remove(string root)
    {
        var existing = Read();
        if (existing is null || !Same(existing.InstallLocation, Normalize(root))) return false;
        // If the key has vanished since Read, the delete does not throw and the method still
        // returns true.
        Registry.CurrentUser.DeleteSubKeyTree(KeyPath, throwOnMissingSubKey: false);
        return true;
    }

    static int SizeKb(string root)
    {
        long bytes = 0;
        try
        {
            foreach (var f in new DirectoryInfo(root).EnumerateFiles("*", SearchOption.AllDirectories))
                bytes += f.Length;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* estimate only */ }
        // Integer division truncates, so 5000 bytes gives 4 KB. Totals beyond the DWORD's int
        // range are clamped to int.MaxValue.
        return (int)Math.Min(int.MaxValue, bytes / 1024);
    }

    /// <summary>
    /// GetFullPath resolves a relative path against the current directory, and trimming makes
    /// "C:\Games\TaltaTia\" equal "C:\Games\TaltaTia"; a drive root such as "D:\" keeps its separator.
    /// </summary>
    static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    /// <summary>
    /// The empty check short-circuits before Normalize, so an empty stored location never matches
    /// any root.
    /// </summary>
    static bool Same(string a, string b)
        => a.Length > 0 && string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    public sealed record Entry(
        string DisplayName, string DisplayVersion, string InstallLocation,
        string UninstallString, string QuietUninstallString, string DisplayIcon,
        int EstimatedSizeKb, string InstallDate);
}
