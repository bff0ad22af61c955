namespace TaltaTia.Contracts;

/// <summary>
/// Lightweight public view of a published game, for catalog/listing UIs.
/// </summary>
/// <param name="Id">Game id.</param>
/// <param name="Slug">URL-safe slug.</param>
/// <param name="Title">Display title.</param>
/// <param name="ShortDescription">One-line pitch.</param>
/// <param name="DeveloperName">Studio name.</param>
/// <param name="CoverImageUrl">Absolute URL of the cover image, or empty.</param>
/// <param name="IsFree"><c>true</c> when the game's price is zero.</param>
/// <param name="HeaderMediaId">Id of the curated trailer/image used as the game
/// page hero. The play shell fetches the bytes via the system-token endpoint
/// at GET /api/v1/media/{HeaderMediaId}. <c>null</c> when the developer
/// hasn't picked a hero.</param>
/// <param name="HeaderSha256">SHA256 hex digest of the hero bytes; the shell
/// compares it against its local cache to detect updates and skip re-fetch
/// when the file already cached. <c>null</c> when HeaderMediaId is null.</param>
/// <param name="PriceMinor">Listed price in minor units; zero for free titles.</param>
/// <param name="Currency">ISO 4217 currency code (defaults to USD).</param>
public sealed record GameSummaryDto(
    Guid Id,
    string Slug,
    string Title,
    string ShortDescription,
    string DeveloperName,
    string CoverImageUrl,
    bool IsFree = false,
    Guid? HeaderMediaId = null,
    string? HeaderSha256 = null,
    long PriceMinor = 0,
    string Currency = "USD");
