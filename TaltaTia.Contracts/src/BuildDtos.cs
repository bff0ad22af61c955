/*
 * Describes game builds as plain records. CreateBuildRequest submits a version, an executable and
 * a file list. BuildDto and StudioBuildDto then report a stored build's file count, total size and
 * publication state.
 */
namespace TaltaTia.Contracts;

/// <summary>
/// A file inside a build. Path identifies the file, Sha256 is its digest,
/// Size in bytes.
/// </summary>
public sealed record BuildFileDto(string Path, long Size, string Sha256);

/// <summary>
/// Ingest a new build: a version, its executable and a list of logical files.
/// </summary>
public sealed record CreateBuildRequest(
    string Version,
    string Executable,
    List<BuildFileDto> Files);

/// <summary>
/// FileCount and TotalSize are stored values, and nothing here computes them from a file list.
/// IsPublished is also set on its own, separately from PublishedUtc.
/// </summary>
public sealed record BuildDto(
    Guid Id,
    Guid GameId,
    string Version,
    string Executable,
    int FileCount,
    long TotalSize,
    bool IsPublished,
    DateTime CreatedUtc,
    DateTime? PublishedUtc,
    List<string> MissingBlobs);

/// <summary>
/// Studio-facing build summary. Includes an IsLive flag and a derived
/// IsPublished flag based on PublishedUtc.
/// </summary>
public sealed record StudioBuildDto(
    Guid Id,
    string Version,
    string Executable,
    int FileCount,
    long TotalSize,
    DateTime CreatedUtc,
    DateTime? PublishedUtc,
    bool IsLive)
{
    /// <summary>
    /// Computed on each read, so a null PublishedUtc always yields false, whatever IsLive holds.
    /// </summary>
    public bool IsPublished => PublishedUtc is not null;
}
