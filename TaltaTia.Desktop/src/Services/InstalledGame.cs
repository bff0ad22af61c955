/*
 * Records one installed build with its file list; JSON skips Directory, so it must be set after
 * loading.
 */
using System.Text.Json.Serialization;
using TaltaTia.Contracts;

namespace TaltaTia.Desktop.Services;

/// <summary>
/// One installed game build and the files that belong to it.
/// </summary>
public sealed record InstalledGame(
    Guid GameId,
    string Slug,
    string Title,
    Guid BuildId,
    string Version,
    string Executable,
    List<BuildFileDto> Files,
    DateTime InstalledUtc)
{
    /// <summary>
    /// Where the game is unpacked. Not serialized.
    /// </summary>
    [JsonIgnore]
    public string Directory { get; init; } = "";

    /// <summary>
    /// Recomputed on every read by summing each file's Size; an empty list gives 0.
    /// </summary>
    public long Size => Files.Sum(f => f.Size);
}
