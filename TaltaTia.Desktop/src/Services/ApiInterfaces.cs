/*
 * The seams the API client fills: where a remembered sign-in is kept, where pinned signing keys
 * are kept, and the two download sources the installer and the launcher updater read from.
 */
using TaltaTia.Contracts;

namespace TaltaTia.Desktop.Services;

/// <summary>Keeps the remembered sign-in between launches.</summary>
public interface ISessionStore
{
    StoredSession? Load();
    void Save(StoredSession session);
    void Clear();
}

/// <summary>The manifest signing key trusted per server address.</summary>
public interface IKeyPinStore
{
    SigningKeyDto? Get(string apiBaseUrl);
    void Set(string apiBaseUrl, SigningKeyDto key);
}

/// <summary>Opens one file of a game build, from <c>offset</c> on when the server allows.</summary>
public interface IBuildDownloader
{
    Task<BuildFileDownload> OpenFileAsync(Guid gameId, Guid buildId, string sha256, long offset, CancellationToken ct);
}

/// <summary>The launcher's own release feed and its files.</summary>
public interface ILauncherReleaseSource
{
    Task<LauncherReleaseDto?> GetLatestLauncherReleaseAsync(string channel, string platform, CancellationToken ct = default);
    Task<BuildFileDownload> OpenLauncherFileAsync(Guid releaseId, string sha256, long offset, CancellationToken ct);
}
