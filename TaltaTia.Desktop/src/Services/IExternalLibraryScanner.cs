/*
 * Immutable records hold imported games and the outcome of scanning each launcher.
 */
namespace TaltaTia.Desktop.Services;

/// <summary>One game from another launcher.</summary>
public sealed record ExternalGame(
    ExternalLauncher Launcher, string Id, string Title, string? InstallDir, string LaunchTarget)
{
    /// <summary>
    /// Computed on each read from Launcher, so it is neither stored nor part of equality.
    /// </summary>
    public string LauncherName => ExternalLibraries.NameOf(Launcher);
}

/// <summary>
/// Error defaults to null when omitted.
/// </summary>
public sealed record ExternalScanResult(
    ExternalLauncher Launcher,
    bool LauncherFound,
    IReadOnlyList<ExternalGame> Games,
    string? Error = null);

/// <summary>The other launchers whose libraries are read.</summary>
public enum ExternalLauncher
{
    Steam,
    Epic,
    Gog,
}

/// <summary>
/// Finds the games other launchers have installed on this machine and starts them through those
/// launchers.
/// </summary>
public interface IExternalLibraryScanner
{
    /// <summary>One result per launcher, synchronous (callers run it off the UI thread).</summary>
    IReadOnlyList<ExternalScanResult> Scan();

    void Launch(ExternalGame game);
}
