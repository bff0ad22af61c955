/*
 * Immutable records describing a board, its thread summaries and its posts, serialized with
 * System.Text.Json.
 */
namespace TaltaTia.Contracts;

public sealed record HubDto(Guid GameId, string Slug, string Title, bool CanModerate, bool Banned,
    List<ThreadSummaryDto> Threads);

public sealed record ThreadSummaryDto(
    Guid Id, string Title, Guid AuthorId, string AuthorName, string AuthorBadge,
    int Replies, DateTime CreatedUtc, DateTime LastActivityUtc,
    bool Pinned, bool Locked, bool Removed, bool HiddenByBlock)
{
    /// <summary>
    /// JsonIgnore leaves RepliesText out of the JSON because it is computed from Replies: 1 gives
    /// "1 reply", while 0 gives "0 replies" and 3 gives "3 replies".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string RepliesText => Replies == 1 ? "1 reply" : $"{Replies} replies";
}

public sealed record PostDto(
    Guid Id, Guid AuthorId, string AuthorName, string AuthorBadge,
    string Body, DateTime CreatedUtc, DateTime? EditedUtc,
    bool Removed, string? RemovedBy, bool HiddenByBlock, bool Mine);
