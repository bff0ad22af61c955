namespace TaltaTia.Contracts;

/// <summary>A reported post awaiting moderation.</summary>
public sealed record ReportDto(Guid Id, Guid ThreadId, Guid? PostId, string ThreadTitle, Guid AuthorId, string AuthorName, string Content, string Reason, string ReporterName, DateTime CreatedUtc);
