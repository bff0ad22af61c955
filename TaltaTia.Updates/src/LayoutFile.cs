namespace TaltaTia.Updates;

/// <summary>One file of a release layout: its path, size and SHA-256 hash.</summary>
public sealed record LayoutFile(string Path, long Size, string Sha256);
