/*
 * Immutable records carrying a thread view, post and moderation requests, and ban entries; as
 * records, they compare by value.
 */
namespace TaltaTia.Contracts;

/// <summary>
/// Nothing here checks that Page falls within Pages.
/// </summary>
public sealed record ThreadDto(
    Guid Id,
    Guid GameId,
    string GameTitle,
    string Title,
    bool Pinned,
    bool Locked,
    bool Removed,
    bool CanModerate,
    bool CanReply,
    PostDto Opening,
    List<PostDto> Replies,
    int Page,
    int Pages);

public sealed record NewThreadRequest(string Title, string Body);

public sealed record NewPostRequest(string Body);

/// <summary>
/// Title defaults to null, so an edit may send only a body.
/// </summary>
public sealed record EditPostRequest(string Body, string? Title = null);

public sealed record ReportRequest(string Reason);

/// <summary>
/// Action is a free string; this record enforces no allowed set.
/// </summary>
public sealed record ModerateRequest(string Action, string? Reason = null);

public sealed record BanRequest(Guid UserId, string Reason);

public sealed record BanDto(Guid UserId, string DisplayName, string Reason, DateTime CreatedUtc);
