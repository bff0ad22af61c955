/*
 * Snapshots download progress at one moment; Fraction derives the completed share.
 */
namespace TaltaTia.Desktop.Services;

/// <summary>
/// Progress snapshot while a game downloads. Bytes-based, falling back to
/// the file count when the byte total is unknown.
/// </summary>
public sealed record InstallProgress(
    long BytesDone,
    long BytesTotal,
    int FilesDone,
    int FilesTotal,
    string? CurrentFile)
{
    /// <summary>
    /// Bytes win when their total is nonzero, e.g. 50 of 200 gives 0.25; with both totals zero it
    /// returns 1, read as complete.
    /// </summary>
    public double Fraction => BytesTotal != 0
        ? (double)BytesDone / BytesTotal
        : FilesTotal != 0 ? (double)FilesDone / FilesTotal : 1;
}
