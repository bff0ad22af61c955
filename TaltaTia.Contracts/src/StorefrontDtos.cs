/*
 * Immutable records exchanged as requests and responses between the storefront server and its
 * clients, compared by value.
 */
namespace TaltaTia.Contracts;

public sealed record SetLiveBuildRequest(Guid BuildId);

/// <summary>
/// The trailing parameters have defaults, so a listing created without price, currency, count or
/// sign-in flag gets 0, "USD", 0 and false.
/// </summary>
public sealed record DeveloperGameDto(
    Guid Id,
    string Slug,
    string Title,
    string ShortDescription,
    bool IsPublished,
    bool IsFree,
    string? LiveVersion,
    DateTime CreatedUtc,
    long PriceMinor = 0,
    string Currency = "USD",
    int HitListCount = 0,
    bool OnlineSignIn = false);

public sealed record HitListItemDto(GameSummaryDto Game, DateTime AddedUtc);

public sealed record UploadStatusDto(string Sha256, long Size, long Received, bool Complete);

/// <summary>
/// Signature and KeyId default to null, so a manifest can be created unsigned.
/// </summary>
public sealed record InstallManifestDto(
    Guid GameId, string Slug, string Title, Guid BuildId, string Version,
    string Executable, List<BuildFileDto> Files,
    string? Signature = null, string? KeyId = null);

public sealed record ProblemDto(string? Title, int? Status, string? Detail);
