using System.Security.Cryptography;

namespace PellaRo.Core.Downloads;

/// <summary>
/// Decides each download before it proceeds. A file that would land outside the download folder
/// is blocked; a file that can run programs when opened goes ahead with a warning.
/// </summary>
public sealed class DownloadPolicy
{
    private static readonly HashSet<string> RunnableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".scr", ".pif", ".msi", ".msp", ".msix", ".msixbundle", ".appx", ".appxbundle",
        ".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta",
        ".lnk", ".url", ".cpl", ".dll", ".reg", ".jar", ".application", ".appref-ms", ".sh",
    };

    public (DownloadDecision Decision, string Reason) Evaluate(
        string uri, string resultPath, string downloadFolder, long? totalBytes)
    {
        if (string.IsNullOrWhiteSpace(resultPath) || string.IsNullOrWhiteSpace(downloadFolder))
            return (DownloadDecision.Block, "The download has no place to be saved.");
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(downloadFolder)) + Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(resultPath);
        if (!target.StartsWith(folder, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            return (DownloadDecision.Block, "The file would be saved outside your download folder.");
        if (RunnableExtensions.Contains(Path.GetExtension(target)))
            return (DownloadDecision.NeedsOpenWarning, "This kind of file can run programs.");
        return (DownloadDecision.Allow, "");
    }

    /// <summary>The file's SHA-256 as lowercase hex.</summary>
    public static async Task<string> Sha256Async(string path)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream));
    }
}
