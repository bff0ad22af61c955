/*
 * Decides which media a page may hold and how large each file may be, and identifies an upload's
 * file type from its first bytes alone. Sniff compares the start of a file against fixed
 * signatures in a set order and returns one of the five FileType values, or null. ExtensionOf then
 * maps a content type back to its extension and falls back to ".bin". Kind strings pick the size
 * cap through KindIsVideo and MaxSizeFor, and Paragraphs splits a description on blank lines after
 * turning CRLF into LF.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TaltaTia.Contracts;

/// <summary>
/// Limits and constants for page media.
/// </summary>
public static class MediaRules
{
    /// <summary>A header image.</summary>
    public const string Header = "header";

    /// <summary>A screenshot.</summary>
    public const string Screenshot = "screenshot";

    /// <summary>A video.</summary>
    public const string Video = "video";

    /// <summary>
    /// Holds the same three kinds that IsKind accepts, but the two are written separately, so a new
    /// kind has to be added to both.
    /// </summary>
    public static readonly string[] Kinds = [Header, Screenshot, Video];

    /// <summary>Largest accepted image. 15 MiB.</summary>
    public const long MaxImageSize = 15L * 1024 * 1024;

    /// <summary>Largest accepted video. 1 GiB.</summary>
    public const long MaxVideoSize = 1024L * 1024 * 1024;

    /// <summary>
    /// Counts and lengths for page content; nothing in this class checks them, so they only take
    /// effect where other code compares against them.
    /// </summary>
    public const int MaxScreenshots = 20;
    public const int MaxVideos = 6;
    public const int MaxCaption = 200;
    public const int MaxGenres = 10;
    public const int MaxGenreLength = 30;
    public const int MaxFeatures = 20;
    public const int MaxFeatureLength = 200;
    public const int MaxReleaseNote = 100;
    public const int MaxRequirements = 2000;

    /// <summary>
    /// What a file is by the bytes at its start, not by your word for it. Each entry is what the
    /// browser is then told and what is served back.
    ///
    /// SVG is absent on purpose: it is markup, it can carry script, and anything sniffed as an
    /// image is rendered by the browser inside our origin.
    /// </summary>
    public static readonly FileType Png = new("image/png", ".png", IsVideo: false);
    public static readonly FileType Jpeg = new("image/jpeg", ".jpg", IsVideo: false);
    public static readonly FileType WebP = new("image/webp", ".webp", IsVideo: false);

    /// <summary>
    /// mp4 is the ISO base media file format; the bytes four to seven name the first box, which
    /// is "ftyp".
    /// </summary>
    public static readonly FileType Mp4 = new("video/mp4", ".mp4", IsVideo: true);

    public static readonly FileType WebM = new("video/webm", ".webm", IsVideo: true);

    /// <summary>
    /// Enough bytes to recognise every container above.
    /// </summary>
    public const int SniffLength = 16;

    /// <summary>
    /// Because it is a record, two FileType values with the same content type, extension and flag
    /// compare equal.
    /// </summary>
    public sealed record FileType(string ContentType, string Extension, bool IsVideo);

    /// <summary>
    /// The one thing the server looks at. <c>null</c> is not a picture and not a video.
    /// </summary>
    public static FileType? Sniff(ReadOnlySpan<byte> head)
    {
        // The checks run from top to bottom and the first match wins; StartsWith is false when
        // head is shorter than the signature, so a cut-off head falls through to the next check
        // instead of throwing.
        if (head.StartsWith<byte>([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A])) return Png;
        if (head.StartsWith<byte>([0xFF, 0xD8, 0xFF])) return Jpeg;

        // RIFF....WEBP: four bytes of chunk size between the two words.
        if (head.Length >= 12 && head[..4].SequenceEqual("RIFF"u8) && head[8..12].SequenceEqual("WEBP"u8))
            return WebP;

        // ftyp box: four bytes of size, then the box type.
        if (head.Length >= 12 && head[4..8].SequenceEqual("ftyp"u8)) return Mp4;

        // EBML header, which WebM files start with.
        if (head.StartsWith<byte>([0x1A, 0x45, 0xDF, 0xA3])) return WebM;

        // Reached for any head that matches nothing, including an empty span, which fails every
        // StartsWith and both length checks.
        return null;
    }

    /// <summary>
    /// The match is exact and case-sensitive, so "Header" or "video " returns false.
    /// </summary>
    public static bool IsKind(string kind) => kind is Header or Screenshot or Video;

    public static bool KindIsVideo(string kind) => kind == Video;

    /// <summary>
    /// Any kind other than "video", even an unknown one, gets the image cap:
    /// MaxSizeFor("screenshot") is 15 × 1024 × 1024 = 15,728,640 bytes, while MaxSizeFor("video")
    /// is 1,073,741,824.
    /// </summary>
    public static long MaxSizeFor(string kind) => KindIsVideo(kind) ? MaxVideoSize : MaxImageSize;

    /// <summary>
    /// The extension for a content type. A content type with no file type gets ".bin".
    /// </summary>
    public static string ExtensionOf(string contentType)
        => new[] { Png, Jpeg, WebP, Mp4, WebM }.FirstOrDefault(t => t.ContentType == contentType)?.Extension ?? ".bin";

    /// <summary>
    /// One item per stretch between blank lines.
    /// </summary>
    public static List<string> Paragraphs(string description)
        => description
            .Replace("\r\n", "\n")
            .Split("\n\n", StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p.Length > 0)
            .ToList();
}
