/*
 * Records carry a full game listing outward and the smaller set of fields used to create one;
 * creation takes only the text, the cover and the free flag.
 */
namespace TaltaTia.Contracts;

/// <summary>
/// Trailing parameters are optional: omitted lists stay null rather than empty, and PriceMinor
/// defaults to zero.
/// </summary>
public sealed record GameDetailDto(
    Guid Id,
    string Slug,
    string Title,
    string ShortDescription,
    string Description,
    string DeveloperName,
    string CoverImageUrl,
    bool IsPublished,
    DateTime CreatedUtc,
    DateTime? PublishedUtc,
    bool IsFree = false,
    string ReleaseNote = "",
    List<string>? Genres = null,
    List<string>? Features = null,
    string MinimumRequirements = "",
    string RecommendedRequirements = "",
    List<GameMediaDto>? Media = null,
    bool HasBuild = false,
    long PriceMinor = 0,
    string Currency = "USD",
    bool ForSale = false);

public sealed record CreateGameRequest(
    string Slug,
    string Title,
    string ShortDescription,
    string Description,
    string CoverImageUrl,
    bool IsFree = false);
