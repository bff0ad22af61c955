/*
 * A game as its store page shows it, read from local files: the built-in showcase folder, or the
 * cache folder StorePageCache fills from a catalogue page. Media and the header name files in the
 * game's own folder (Root); PathOf turns such a name into a full path.
 */
using System.Text.Json.Serialization;
using TaltaTia.Contracts;

namespace TaltaTia.Desktop.Services;

/// <summary>One store page with its files on disk.</summary>
public sealed record ShowcaseGame
{
    public required string Title { get; init; }
    public string Slug { get; init; } = "";
    public string Tagline { get; init; } = "";
    public string? Developer { get; init; }
    public string? ReleaseNote { get; init; }
    public string? Protagonist { get; init; }
    public string? Engine { get; init; }
    /// <summary>Null when the page states none.</summary>
    public string? MinimumRequirements { get; init; }
    public string? RecommendedRequirements { get; init; }
    /// <summary>Paragraphs.</summary>
    public IReadOnlyList<string> Description { get; init; } = [];
    public IReadOnlyList<string> Features { get; init; } = [];
    public IReadOnlyList<string> Genres { get; init; } = [];
    /// <summary>Screenshots and videos in display order.</summary>
    public IReadOnlyList<ShowcaseMedia> Media { get; init; } = [];
    /// <summary>The header art's file name in <see cref="Root"/>.</summary>
    public string? Header { get; init; }

    /// <summary>The folder the file names are relative to.</summary>
    [JsonIgnore] public string Root { get; init; } = "";
    /// <summary>The catalogue entry behind the page (price, free); null for a showcase title.</summary>
    [JsonIgnore] public GameDetailDto? Catalog { get; init; }

    [JsonIgnore] public string? HeaderPath => PathOf(Header);

    /// <summary>The full path of a file of this game; null for no name.</summary>
    public string? PathOf(string? file) => string.IsNullOrEmpty(file) ? null : Path.Combine(Root, file);
}

/// <summary>One screenshot or video: file names in the game's folder.</summary>
public sealed record ShowcaseMedia(string File, bool IsVideo = false, string? Caption = null,
    string? Thumbnail = null, string? Poster = null);
