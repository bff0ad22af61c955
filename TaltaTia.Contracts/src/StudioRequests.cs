/*
 * The studio's store page and media records: one stored media item, the page text update and
 * the new media order.
 */
namespace TaltaTia.Contracts;

/// <summary>One stored media item of a game. Kind is "header", "screenshot" or "video".</summary>
public sealed record GameMediaDto(Guid Id, string Kind, string Caption, long Size, string Sha256, string ContentType = "");

public sealed record UpdateStorePageRequest(
    string Title,
    string ShortDescription,
    string Description,
    string ReleaseNote,
    List<string> Genres,
    List<string> Features,
    string MinimumRequirements,
    string RecommendedRequirements);

public sealed record ReorderMediaRequest(List<Guid> MediaIds);

/// <summary>Same path as ApiRoutes.DeveloperGames.</summary>
public static class DeveloperRoutes
{
    public const string Games = ApiRoutes.DeveloperGames;
}
