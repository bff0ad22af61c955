/*
 * Chat between friends: a message, sending one, and marking read up to a message id.
 */
namespace TaltaTia.Contracts;

/// <summary>Ids increase per conversation, so the client uses the last one as its cursor.</summary>
public sealed record ChatMessageDto(long Id, Guid FromUserId, Guid ToUserId, string Text, DateTime SentUtc);

public sealed record SendMessageRequest(string Text);

public sealed record MarkReadRequest(long UpTo);
