/*
 * Builds relative URL paths for looking up and downloading launcher releases and for admin upload,
 * publish and withdraw actions, and defines the release record these routes exchange.
 */
using System;
using System.Collections.Generic;

namespace TaltaTia.Contracts;

public static class LauncherRoutes
{
    public const string Releases = "/api/launcher/releases";
    public const string Admin = "/api/admin/launcher-releases";

    /// <summary>
    /// Channel and platform are escaped with Uri.EscapeDataString, so a value containing &amp; or =
    /// stays inside its own query parameter.
    /// </summary>
    public static string Latest(string channel, string platform) =>
        $"{Releases}/latest?channel={Uri.EscapeDataString(channel)}&platform={Uri.EscapeDataString(platform)}";

    /// <summary>
    /// The sha256 text goes into the path unescaped, so callers must pass path-safe text.
    /// </summary>
    public static string File(Guid releaseId, string sha256) =>
        $"{Releases}/{releaseId}/files/{sha256}";

    public static string AdminRelease(Guid id) => $"{Admin}/{id}";
    public static string AdminUpload(Guid id, string sha256) => $"{Admin}/{id}/uploads/{sha256}";
    public static string AdminPublish(Guid id) => $"{Admin}/{id}/publish";
    public static string AdminWithdraw(Guid id) => $"{Admin}/{id}/withdraw";
}

public sealed record LauncherReleaseDto(
    Guid Id,
    string Version,
    string Channel,
    string Platform,
    string Executable,
    string Notes,
    List<BuildFileDto> Files,
    string Signature,
    string KeyId,
    DateTime? PublishedUtc,
    List<string>? MissingBlobs = null);
