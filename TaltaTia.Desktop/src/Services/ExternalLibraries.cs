/*
 * Reads the install records that Steam, Epic and GOG leave on disk or in the registry and turns
 * each complete, well-formed entry into an ExternalGame with a title, install folder and launch
 * target. The static parsers take a root folder, a manifest folder or a list of registry entries.
 * LocalExternalLibraryScanner does the Windows registry and folder lookups and passes the results
 * in. Scan runs the three stores in order through Try, which turns an absent store into a
 * not-found result and an I/O, access or format error into a found result that carries the
 * message. Launch then starts a chosen game from its LaunchTarget.
 */
namespace TaltaTia.Desktop.Services;
// Pure parsers for other launchers' own game libraries (Steam / Epic / GOG): they read what each
// store already wrote to disk or the registry, and games are started through the store's own link
// (steam://rungameid/ etc.), except GOG, whose checked executable is started directly.
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

public static partial class ExternalLibraries
{
    // Display name of each launcher.
    public static string NameOf(ExternalLauncher l) =>
        l switch { ExternalLauncher.Steam => "Steam", ExternalLauncher.Epic => "Epic Games", _ => "GOG" };

    // Every installed Steam library, across every drive it's moved to, de-duplicated by appid.
    // Only fully-installed entries (StateFlags bit 4) count — install-in-progress ones aren't
    // launchable yet.
    [GeneratedRegex("^[0-9]{1,10}$")]
    private static partial Regex SteamId();

    /// <summary>
    /// Scans steamRoot plus every library path named in libraryfolders.vdf, reading each
    /// appmanifest_*.acf under each one's steamapps folder. Paths are compared ignoring case, so a
    /// library listed twice is scanned once. TryAdd keeps the first manifest seen for an appid, so
    /// steamRoot's copy wins. An unreadable or malformed manifest is skipped, but a malformed
    /// libraryfolders.vdf throws FormatException out of this method.
    /// </summary>
    public static IReadOnlyList<ExternalGame> ScanSteam(string steamRoot)
    {
        var libraries = new List<string> { steamRoot };
        var folders = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");
        if (File.Exists(folders))
        {
            // A missing libraryfolders key, or one holding a plain value, gives null and leaves
            // only steamRoot. Each child node is one library, and only children with a non-empty
            // path are added.
            var root = Vdf.Parse(File.ReadAllText(folders)).Get("libraryfolders") as Vdf.Node;
            if (root != null)
                foreach (var (_, child) in root.Children)
                    if (child is Vdf.Node n && n.GetString("path") is { Length: > 0 } p)
                        libraries.Add(p);
        }
        var byId = new Dictionary<string, ExternalGame>(StringComparer.Ordinal);
        foreach (var lib in libraries.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var apps = Path.Combine(lib, "steamapps");
            if (!Directory.Exists(apps))
                continue;
            foreach (var manifest in Directory.EnumerateFiles(apps, "appmanifest_*.acf"))
            {
                Vdf.Node? app;
                try
                {
                    app = Vdf.Parse(File.ReadAllText(manifest)).Get("AppState") as Vdf.Node;
                }
                catch (Exception e) when (e is IOException or FormatException)
                {
                    continue;
                }
                if (app == null)
                    continue;
                var id = app.GetString("appid");
                var name = app.GetString("name");
                // The appid must be 1 to 10 digits, so "440" passes while "440a" or "" is skipped.
                // The name must contain non-blank text.
                if (id == null || !SteamId().IsMatch(id) || string.IsNullOrWhiteSpace(name) || id == "228980")
                    continue; // 228980 = the Steamworks Common Redistributables, not a game
                // StateFlags is parsed as a decimal int and tested for the value-4 bit: "4" and
                // "6" pass, "1026" fails. A missing or non-numeric value fails TryParse and skips
                // the entry.
                if (!int.TryParse(app.GetString("StateFlags"), out var flags) || (flags & 4) == 0)
                    continue;
                var dir = app.GetString("installdir");
                // installdir is relative to this library's steamapps\common folder. Without it,
                // InstallDir stays null, but the game still launches by appid.
                var installDir = dir is { Length: > 0 } ? Path.Combine(apps, "common", dir) : null;
                byId.TryAdd(id, new ExternalGame(ExternalLauncher.Steam, id, name.Trim(), installDir, "steam://rungameid/" + id));
            }
        }
        // Titles sort by the current culture ignoring case, so the order can differ between user
        // locales.
        return byId.Values.OrderBy(g => g.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    // Epic's per-install manifests: only complete installs in the "games" category, launched
    // through Epic's own store link.
    [GeneratedRegex("^[A-Za-z0-9._-]{1,128}$")]
    private static partial Regex EpicPart();

    /// <summary>
    /// Each *.item file is one JSON manifest. A missing folder gives an empty list, and a file that
    /// fails to read or parse is skipped on its own without ending the scan.
    /// </summary>
    public static IReadOnlyList<ExternalGame> ScanEpic(string manifestsDir)
    {
        var games = new List<ExternalGame>();
        if (!Directory.Exists(manifestsDir))
            return games;
        foreach (var file in Directory.EnumerateFiles(manifestsDir, "*.item"))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                var root = doc.RootElement;
                if (root.TryGetProperty("bIsIncompleteInstall", out var inc) && inc.ValueKind == JsonValueKind.True)
                    continue;
                // AppCategories must be an array holding "games" in any case. A missing or
                // non-array property becomes an empty list, and null entries become empty strings,
                // so such items are skipped.
                if (!(root.TryGetProperty("AppCategories", out var cats) && cats.ValueKind == JsonValueKind.Array
                    ? cats.EnumerateArray().Select(x => x.GetString() ?? "").ToList()
                    : new List<string>()).Contains("games", StringComparer.OrdinalIgnoreCase))
                    continue;
                var app = StringProperty("AppName", ref root);
                var ns = StringProperty("CatalogNamespace", ref root);
                var item = StringProperty("CatalogItemId", ref root);
                var name = StringProperty("DisplayName", ref root);
                {
                    if (app == null || ns == null || item == null || string.IsNullOrWhiteSpace(name))
                        continue;
                    // Each part must be 1 to 128 letters, digits, dots, underscores or hyphens, so
                    // none can contain the %3A-encoded colon that separates them in the link.
                    if (!EpicPart().IsMatch(app) || !EpicPart().IsMatch(ns) || !EpicPart().IsMatch(item))
                        continue;
                    games.Add(new ExternalGame(ExternalLauncher.Epic, app, name.Trim(), StringProperty("InstallLocation", ref root), $"com.epicgames.launcher://apps/{ns}%3A{item}%3A{app}?action=launch&silent=true"));
                }
            }
            catch (Exception e) when (e is JsonException or IOException)
            {
            }
        }
        return games.OrderBy(g => g.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    // One GOG registry entry; only standalone games whose exe lies inside their install path count.
    public sealed record GogEntry(string Id, string? Name, string? Path, string? Exe, string? DependsOn);
    /// <summary>
    /// Keeps entries with a numeric id, a non-blank name, path and exe, and an empty dependsOn, so
    /// any entry that names another one it depends on is dropped.
    /// </summary>
    public static IReadOnlyList<ExternalGame> ScanGog(IEnumerable<GogEntry> entries)
    {
        var games = new List<ExternalGame>();
        foreach (var entry in entries)
        {
            if (!SteamId().IsMatch(entry.Id) || string.IsNullOrWhiteSpace(entry.Name) || string.IsNullOrWhiteSpace(entry.Path) || string.IsNullOrWhiteSpace(entry.Exe) || !string.IsNullOrWhiteSpace(entry.DependsOn))
                continue;
            // A single trailing backslash makes the prefix test match whole folder names. With
            // path C:\Games\Foo, the root is C:\Games\Foo\, so C:\Games\Foo\foo.exe passes and
            // C:\Games\FooBar\x.exe does not.
            var root = Path.GetFullPath(entry.Path).TrimEnd('\\') + "\\";
            var exe = Path.GetFullPath(entry.Exe);
            if (!exe.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                continue;
            // InstallDir keeps the registry path as written, while LaunchTarget is the full exe
            // path that Launch starts directly.
            games.Add(new ExternalGame(ExternalLauncher.Gog, entry.Id, entry.Name.Trim(), entry.Path, exe));
        }
        return games.OrderBy(g => g.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Gives the string value of property p, or null when p is missing or has another JSON kind,
    /// such as a number.
    /// </summary>
    private static string? StringProperty(string p, ref JsonElement element) =>
        element.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    // A forgiving parser for Valve's own .acf/.vdf format: only what real manifests use
    // (quoted strings, nested braces, // comments) — not a complete VDF implementation.
    public static class Vdf
    {
        /// <summary>
        /// The whole text becomes one unnamed top-level node, so callers reach the first real key
        /// with Get, as ScanSteam does for AppState and libraryfolders.
        /// </summary>
        public static Node Parse(string text)
        {
            var pos = 0;
            return ParseBody(text, ref pos, topLevel: true);
        }

        /// <summary>
        /// Reads key/value pairs until a '}' closes a nested body, or until input ends at top
        /// level. A key followed by '{' recurses, and anything else becomes a Value. Input that
        /// ends inside braces, a stray '}' at top level, or a key with no value throws
        /// FormatException.
        /// </summary>
        private static Node ParseBody(string t, ref int pos, bool topLevel)
        {
            var node = new Node([]);
            while (true)
            {
                var key = Next(t, ref pos);
                if (key == null)
                {
                    if (topLevel)
                        return node;
                    throw new FormatException("Unexpected end of VDF.");
                }
                if (key == "}")
                {
                    if (!topLevel)
                        return node;
                    throw new FormatException("Unbalanced '}'.");
                }
                var value = Next(t, ref pos) ?? throw new FormatException("Missing value.");
                if (value == "{")
                    node.Children.Add((key, ParseBody(t, ref pos, topLevel: false)));
                else
                    node.Children.Add((key, new Value(value)));
            }
        }

        // Next quoted string or brace, skipping whitespace and // comments — null at end of input.
        private static string? Next(string t, ref int pos)
        {
            // A comment runs up to the newline, which the next pass skips as whitespace. A lone
            // '/' breaks out here and is rejected below as an unexpected character.
            while (pos < t.Length)
            {
                if (char.IsWhiteSpace(t[pos]))
                {
                    pos++;
                    continue;
                }
                if (t[pos] == '/' && pos + 1 < t.Length && t[pos + 1] == '/')
                {
                    while (pos < t.Length && t[pos] != '\n')
                        pos++;
                    continue;
                }
                break;
            }
            if (pos >= t.Length)
                return null;
            var c = t[pos];
            if (c is '{' or '}')
            {
                pos++;
                return c.ToString();
            }
            // Unquoted tokens are not accepted: anything other than a brace or a double quote
            // throws.
            if (c != '"')
                throw new FormatException($"Unexpected '{c}' in VDF.");
            pos++;
            var s = new StringBuilder();
            while (pos < t.Length && t[pos] != '"')
            {
                // A backslash takes the next character: \n and \t become newline and tab, and any
                // other, such as \" or \\, stands for itself, so an escaped quote doesn't end the
                // string.
                if (t[pos] == '\\' && pos + 1 < t.Length)
                {
                    pos++;
                    s.Append(t[pos] switch { 'n' => '\n', 't' => '\t', var x => x });
                }
                else
                    s.Append(t[pos]);
                pos++;
            }
            if (pos >= t.Length)
                throw new FormatException("Unterminated string in VDF.");
            pos++;
            return s.ToString();
        }

        public abstract record Item;
        public sealed record Value(string Text) : Item;
        /// <summary>
        /// Children is an ordered list, so repeated keys are kept and Get returns the first match,
        /// ignoring case. When nothing matches, the default tuple's Value is null, so Get returns
        /// null.
        /// </summary>
        public sealed record Node(List<(string Key, Item Value)> Children) : Item
        {
            public Item? Get(string key) => Children.FirstOrDefault(c => c.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value;
            public string? GetString(string key) => Get(key) is Value v ? v.Text : null;
        }
    }
}

/// <summary>
/// Runs the parsers against this machine's store locations and starts the chosen games.
/// </summary>
public sealed class LocalExternalLibraryScanner : IExternalLibraryScanner
{
    /// <summary>
    /// Each store runs inside its own Try, so an error in one still lets the other two report. A
    /// false flag means that store wasn't found on this machine.
    /// </summary>
    public IReadOnlyList<ExternalScanResult> Scan() => [
        Try(ExternalLauncher.Steam,  () => SteamRoot() is { } s ? (true, ExternalLibraries.ScanSteam(s)) : (false, new ExternalGame[0])),
        Try(ExternalLauncher.Epic,   () => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests") is { } m && Directory.Exists(m) ? (true, ExternalLibraries.ScanEpic(m)) : (false, new ExternalGame[0])),
        Try(ExternalLauncher.Gog,   () => GogEntries() is { } g ? (true, ExternalLibraries.ScanGog(g)) : (false, new ExternalGame[0])),
    ];

    /// <summary>
    /// A caught error is reported as found, with no games and the exception message, which keeps it
    /// distinct from an absent store. Other exception types propagate to the caller of Scan.
    /// </summary>
    private static ExternalScanResult Try(ExternalLauncher l, Func<(bool, IReadOnlyList<ExternalGame>)> scan)
    {
        try
        {
            var (ok, games) = scan();
            return new ExternalScanResult(l, ok, games);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException or FormatException)
        {
            return new ExternalScanResult(l, true, [], e.Message);
        }
    }

    // The install root every Steam library folder (and steam://rungameid/) keys off.
    private static string? SteamRoot()
    {
        // Off Windows there is no registry to read, so Steam is reported as not found.
        if (!OperatingSystem.IsWindows())
            return null;
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
        // SteamPath must name an existing folder and is made absolute before it serves as the
        // first library root.
        return key?.GetValue("SteamPath") is string s && !string.IsNullOrWhiteSpace(s) && Directory.Exists(s)
            ? Path.GetFullPath(s)
            : null;
    }

    private static List<ExternalLibraries.GogEntry>? GogEntries()
    {
        if (!OperatingSystem.IsWindows())
            return null;
        // Reads the 32-bit registry view under the machine hive. A missing key reports GOG as not
        // found.
        using var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\GOG.com\Games");
        if (root == null)
            return null;
        var entries = new List<ExternalLibraries.GogEntry>();
        foreach (var id in root.GetSubKeyNames())
        {
            using var key = root.OpenSubKey(id);
            if (key == null)
                continue; // a game key vanished mid-enumeration — skip the entry, not the whole scan
            // A value that is missing or not a string becomes null, which makes ScanGog drop the
            // entry, except for dependsOn, where null is the accepted case.
            entries.Add(new ExternalLibraries.GogEntry(id, key.GetValue("gameName") as string, key.GetValue("path") as string, key.GetValue("exe") as string, key.GetValue("dependsOn") as string));
        }
        return entries;
    }

    // Steam and Epic start the store's own link through the shell; GOG starts its checked exe
    // directly, from its install directory.
    public void Launch(ExternalGame game)
    {
        ProcessStartInfo psi;
        if (game.Launcher != ExternalLauncher.Gog)
        {
            // Shell execution hands the store link to whatever handler the system has registered
            // for its scheme.
            psi = new ProcessStartInfo(game.LaunchTarget) { UseShellExecute = true };
        }
        else
        {
            // Without the shell, the exe path is started as a process in its install folder. An
            // empty string leaves the current directory in use.
            psi = new ProcessStartInfo(game.LaunchTarget)
            {
                WorkingDirectory = game.InstallDir ?? "",
                UseShellExecute = false,
            };
        }
        // Only the Process handle is disposed, and the game keeps running. A null return is
        // ignored.
        Process.Start(psi)?.Dispose();
    }
}
