/*
 * Turns an image file path into an Avalonia Bitmap, returning null rather than throwing on any
 * failure.
 */
using Avalonia.Media.Imaging;

namespace TaltaTia.Desktop.ViewModels;

/// <summary>
/// Loads a store image for binding. Returns null when the file is missing or
/// can't be decoded. Where a width is asked for, the image is downscaled at
/// decode so the full-size pixel buffer isn't kept just to be drawn small.
/// </summary>
internal static class ImageLoader
{
    public static Bitmap? Load(string? path, int? decodeWidth = null)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            // With no width the full image is decoded; with one, decoding scales to that width.
            if (decodeWidth is not { } w) return new Bitmap(path);
            using var stream = File.OpenRead(path);
            return Bitmap.DecodeToWidth(stream, w);
        }
        catch (Exception) { return null; }
    }
}
