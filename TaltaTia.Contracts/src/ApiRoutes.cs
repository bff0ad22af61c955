/*
 * Builds every endpoint path the platform uses. Fixed prefixes are constants, and the static
 * methods add Guid or hash segments to them with string interpolation. A Guid is written in its
 * default 36-character hyphenated form. Hash strings are inserted exactly as given, with no
 * encoding or checks.
 */
namespace TaltaTia.Contracts;

/// <summary>Route and API-prefix constants.</summary>
public static class ApiRoutes
{
    /// <summary>
    /// Login, Register and Refresh are written out in full rather than built from Auth, so changing
    /// Auth leaves them unchanged.
    /// </summary>
    public const string Auth = "/api/auth";
    public const string Login = "/api/auth/login";
    public const string Register = "/api/auth/register";
    public const string Refresh = "/api/auth/refresh";

    // Viewer profile editing.
    public const string MyProfile = "/api/me/profile";

    // Catalog.
    public const string CatalogGames = "/api/catalog/games";

    // Library.
    public const string Library = "/api/library";

    // Developers
    public const string Developers = "/api/developers";

    // Entitlements.
    public const string Entitlements = "/api/entitlements";

    // Developer (publishing API).
    public const string DeveloperGames = "/api/developer/games";

    // Hit list.
    public const string HitList = "/api/me/hit-list";
    /// <summary>
    /// Adds the game id to HitList as a single path segment.
    /// </summary>
    public static string HitListGame(Guid gameId) => $"{HitList}/{gameId}";

    /// <summary>Developer build uploads.</summary>
    public const string DeveloperBuilds = "/api/developer/builds";
    /// <summary>
    /// Built from DeveloperGames, so changing that constant moves every developer game route below.
    /// </summary>
    public static string DeveloperGameBuilds(Guid gameId) => $"{DeveloperGames}/{gameId}/builds";
    public static string DeveloperGameLiveBuild(Guid gameId) => $"{DeveloperGames}/{gameId}/live-build";
    public static string DeveloperGame(Guid gameId) => $"{DeveloperGames}/{gameId}";
    public static string DeveloperGamePage(Guid gameId) => $"{DeveloperGames}/{gameId}/page";
    public static string DeveloperGameOnline(Guid gameId) => $"{DeveloperGames}/{gameId}/online";
    /// <summary>
    /// The "/api/me" prefix is written out here rather than taken from MyProfile or HitList.
    /// </summary>
    public static string LaunchCode(Guid gameId) => $"/api/me/games/{gameId}/launch-code";

    /// <summary>Server distribution signing key.</summary>
    public const string SigningKey = "/api/distribution/signing-key";

    // Game media (developer upload + public serve).
    public static string DeveloperGameMediaUpload(Guid gameId, string sha256) => $"{DeveloperGames}/{gameId}/media/{sha256}";
    /// <summary>
    /// Same shape as the upload route, but the last segment is a media Guid instead of a hash.
    /// </summary>
    public static string DeveloperGameMedia(Guid gameId, Guid mediaId) => $"{DeveloperGames}/{gameId}/media/{mediaId}";
    public static string DeveloperGameMediaOrder(Guid gameId) => $"{DeveloperGames}/{gameId}/media/order";
    /// <summary>
    /// Public serving sits under CatalogGames rather than the developer prefix.
    /// </summary>
    public static string GameMediaFile(Guid gameId, Guid mediaId) => $"{CatalogGames}/{gameId}/media/{mediaId}";

    public static string DeveloperBuild(Guid buildId) => $"{DeveloperBuilds}/{buildId}";
    public static string DeveloperBuildBlob(Guid buildId, string sha256) => $"{DeveloperBuilds}/{buildId}/blobs/{sha256}";
    /// <summary>
    /// Differs from DeveloperBuildBlob only in the "uploads" segment.
    /// </summary>
    public static string DeveloperBuildUpload(Guid buildId, string sha256) => $"{DeveloperBuilds}/{buildId}/uploads/{sha256}";
    public static string PublishBuild(Guid buildId) => $"{DeveloperBuilds}/{buildId}/publish";
    /// <summary>
    /// Built from CatalogGames, unlike PublishBuild, which uses DeveloperBuilds.
    /// </summary>
    public static string PublishGame(Guid gameId) => $"{CatalogGames}/{gameId}/publish";

    // Library install endpoints.
    public static string ClaimGame(Guid gameId) => $"{Library}/{gameId}/claim";
    public static string InstallManifest(Guid gameId) => $"{Library}/{gameId}/manifest";
    /// <summary>
    /// Adds three segments in order: game, build, then file hash.
    /// </summary>
    public static string BuildFile(Guid gameId, Guid buildId, string sha256) => $"{Library}/{gameId}/builds/{buildId}/files/{sha256}";
    /// <summary>
    /// Health paths sit outside the "/api" prefix.
    /// </summary>
    public const string HealthLive = "/health/live";
    public const string HealthReady = "/health/ready";
}
