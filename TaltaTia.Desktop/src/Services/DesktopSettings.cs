/*
 * Holds the launcher's user settings, where they are stored, and the rule for which server address
 * may be used. Load reads JSON from the file, or uses defaults when the file is missing, null or
 * malformed. It then records the file's path, applies environment overrides and runs
 * WithAllowedServer. That step swaps a disallowed address for the default and keeps the old one in
 * RefusedApiBaseUrl. Save writes back to the recorded path, keeping the saved addresses that an
 * override stands in for. The data and games folders come from
 * TALTATIA_DATA and TALTATIA_GAMES when those are set.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaltaTia.Desktop.Services;

public sealed class DesktopSettings
{
	public string ApiBaseUrl { get; set; } = DefaultApiBaseUrl;

	/// <summary>Where a build comes from when nobody typed one — baked into the installer, so a fresh install of this build points at its own server rather than a `localhost` that isn't there.</summary>
	public static string DefaultApiBaseUrl { get; } = BuiltInServer(typeof(DesktopSettings).Assembly) ?? "http://localhost:5080";

	public string AiEndpoint { get; set; } = "http://127.0.0.1:11435";
	public string AiModel { get; set; } = "taltatia:4b";

	public string BrowserHomeUrl { get; set; } = "https://duckduckgo.com/";
	public string BrowserSearchTemplate { get; set; } = "https://duckduckgo.com/?q=";

	/// <summary>
	/// Cookies and logins shared between this install's Black Pages windows. "Default" is
	/// shared; naming another one keeps that profile's sign-ins and sites apart from it.
	/// </summary>
	public string BrowserProfile { get; set; } = "Default";

	public bool IntegrateSteam { get; set; } = true;
	public bool IntegrateEpic { get; set; } = true;
	public bool IntegrateGog { get; set; } = true;

	/// <summary>"stable" or "beta". Beta builds get shipped to players before stable ones — that's what it's for — and a launcher that never asks doesn't know they exist.</summary>
	public string UpdateChannel { get; set; } = "stable";

	public bool AutoUpdateLauncher { get; set; } = true;
	public bool AutoUpdateGames { get; set; } = true;

	/// <summary>Per-user data under the local application data folder, or under TALTATIA_DATA when that is set — for tests and portable installs.</summary>
	public static string LauncherDataRoot
	{
		get
		{
			var data = Environment.GetEnvironmentVariable("TALTATIA_DATA");
			// A whitespace-only TALTATIA_DATA counts as unset.
			return string.IsNullOrWhiteSpace(data)
				? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaltaTia", "Launcher")
				: Path.Combine(data, "Launcher");
		}
	}

	public static string FilePath => Path.Combine(LauncherDataRoot, "settings.json");

	/// <summary>Where games get unpacked. A game is hundreds of megabytes to a gigabyte, so "leave it on C:" is the wrong answer and this is settable. Move a library by changing this — the next install lands there, installs already there stay put.</summary>
	public static string GamesRoot
	{
		get
		{
			var set = Environment.GetEnvironmentVariable("TALTATIA_GAMES");
			// TALTATIA_GAMES is used as given, not joined with "Games". It is checked only for
			// length, so unlike TALTATIA_DATA a whitespace value counts as set.
			if (set is { Length: > 0 })
				return set;

			var data = Environment.GetEnvironmentVariable("TALTATIA_DATA");
			return string.IsNullOrWhiteSpace(data)
				? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaltaTia", "Games")
				: Path.Combine(data, "Games");
		}
	}

	/// <summary>
	/// Any value other than Steam or Epic reads the GOG flag.
	/// </summary>
	public bool Integrates(ExternalLauncher l) => l switch
	{
		ExternalLauncher.Steam => IntegrateSteam,
		ExternalLauncher.Epic => IntegrateEpic,
		_ => IntegrateGog,
	};

	/// <summary>The server this installer was built for, read from the assembly rather than a constant so changing it doesn't mean editing code.</summary>
	public static string? BuiltInServer(System.Reflection.Assembly launcher) =>
		launcher.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
			.Cast<System.Reflection.AssemblyMetadataAttribute>()
			.FirstOrDefault(a => a.Key == "TaltaTiaServer")?.Value is { Length: > 0 } server && IsAllowedServer(server)
			? server
			: null;

	/// <summary>https only at a non-loopback address — an http root could forge signed links and repoint downloads.</summary>
	public static bool IsAllowedServer(string address) =>
		Uri.TryCreate(address, UriKind.Absolute, out var u) && u.UserInfo.Length == 0 &&
		(u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp && u.IsLoopback);

	/// <summary>
	/// A saved root that fails the scheme rule is replaced rather than reported: the form shows the fallback while the stored value still held the old one, so validation then was theatre.
	/// Keeps the original where it can be seen.
	/// </summary>
	public DesktopSettings WithAllowedServer()
	{
		// An allowed address returns the object unchanged, and RefusedApiBaseUrl stays null.
		if (IsAllowedServer(ApiBaseUrl))
			return this;

		// The refused value is kept only in memory. Because ApiBaseUrl now holds the default, the
		// next Save writes the default.
		RefusedApiBaseUrl = ApiBaseUrl;
		ApiBaseUrl = DefaultApiBaseUrl;
		return this;
	}

	/// <summary>
	/// JsonIgnore keeps the refused address out of settings.json, so it never comes back on the
	/// next Load.
	/// </summary>
	[JsonIgnore]
	public string? RefusedApiBaseUrl { get; private set; }

	/// <summary>Off: the AI function only talks to a local (loopback) server.</summary>
	public bool AiAllowRemoteEndpoint { get; set; }

	/// <summary>
	/// Indented output keeps the saved file readable and editable by hand.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

	/// <summary>Where this settings object was loaded from and will be saved to — so a portable install stays portable.</summary>
	[JsonIgnore]
	public string? StoragePath { get; set; }

	/// <summary>
	/// Uses the real process environment; the overload takes a lookup function so variables can be
	/// supplied from elsewhere.
	/// </summary>
	public static DesktopSettings Load() => Load(FilePath, Environment.GetEnvironmentVariable);

	public static DesktopSettings Load(string file, Func<string, string?> environment)
	{
		DesktopSettings values;
		try
		{
			// A file containing just null deserializes to null and also falls back to defaults;
			// I/O errors other than JsonException are not caught.
			values = File.Exists(file)
				? JsonSerializer.Deserialize<DesktopSettings>(File.ReadAllText(file)) ?? new DesktopSettings()
				: new DesktopSettings();
		}
		catch (JsonException)
		{
			// an old or hand-mangled file shouldn't take the launcher down with it
			values = new DesktopSettings();
		}

		// Set before returning, so Save writes back to this same file even when it isn't the
		// default FilePath.
		values.StoragePath = file;

		// points the running launcher at a different server without rewriting what's saved — for demos and tests
		var saved = (values.ApiBaseUrl, values.AiEndpoint);
		if (environment("TALTATIA_API_URL") is { Length: > 0 } api)
			values.ApiBaseUrl = api;

		// The AI endpoint override isn't checked here; WithAllowedServer looks only at ApiBaseUrl.
		if (environment("TALTATIA_AI_URL") is { Length: > 0 } ai)
			values.AiEndpoint = ai;

		// Runs after the overrides, so a TALTATIA_API_URL value that fails IsAllowedServer is
		// refused the same way a saved one is.
		values.WithAllowedServer();
		if (environment("TALTATIA_API_URL") is { Length: > 0 })
			values._apiOverride = (saved.ApiBaseUrl, values.ApiBaseUrl);
		if (environment("TALTATIA_AI_URL") is { Length: > 0 })
			values._aiOverride = (saved.AiEndpoint, values.AiEndpoint);
		return values;
	}

	/// <summary>
	/// The saved address that an environment override stands in for, and the address in force
	/// under it. While the address is still the one in force, Save writes the saved one back.
	/// </summary>
	private (string Saved, string InForce)? _apiOverride, _aiOverride;

	public void Save()
	{
		// An object created with new has no StoragePath and saves to FilePath.
		var file = StoragePath ?? FilePath;
		// Creates the launcher data folder on first save, so a fresh install can write without
		// setup.
		Directory.CreateDirectory(Path.GetDirectoryName(file)!);
		var values = (DesktopSettings)MemberwiseClone();
		if (_apiOverride is { } api && ApiBaseUrl == api.InForce) values.ApiBaseUrl = api.Saved;
		if (_aiOverride is { } ai && AiEndpoint == ai.InForce) values.AiEndpoint = ai.Saved;
		File.WriteAllText(file, JsonSerializer.Serialize(values, Json));
	}
}
