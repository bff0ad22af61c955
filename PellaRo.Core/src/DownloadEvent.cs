/*
 * Immutable record of one tab's download, including its decision, progress, optional total and
 * hash.
 */
using PellaRo.Core.Downloads;

namespace PellaRo.Core;

public sealed record DownloadEvent(
    Guid TabId,
    string Url,
    string FileName,
    string ResultPath,
    DownloadDecision Decision,
    string State,
    long Received,
    long? Total,
    string? Sha256);
