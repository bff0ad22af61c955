namespace PellaRo.Core.Profiles;

/// <summary>
/// Where PellaRo keeps its profiles: under the local application data folder, or under
/// TALTATIA_DATA when that is set (tests and portable installs), like the launcher's own data.
/// Persistent profiles live in Profiles/, private ones in Private/.
/// </summary>
public sealed class PellaRoStorage
{
    public PellaRoStorage(string root) => Root = Path.GetFullPath(root);

    public string Root { get; }

    internal string ProfilesFolder => Path.Combine(Root, "Profiles");

    internal string PrivateFolder => Path.Combine(Root, "Private");

    public static PellaRoStorage Default()
    {
        var data = Environment.GetEnvironmentVariable("TALTATIA_DATA");
        // A whitespace-only TALTATIA_DATA counts as unset.
        return new(string.IsNullOrWhiteSpace(data)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaltaTia", "PellaRo")
            : Path.Combine(data, "PellaRo"));
    }

    /// <summary>
    /// Deletes the private profiles an earlier run left behind (a crash skips their wipe). A
    /// folder still in use can't be deleted and is left for the next run.
    /// </summary>
    public void CleanupStalePrivateProfiles()
    {
        if (!Directory.Exists(PrivateFolder)) return;
        foreach (var folder in Directory.EnumerateDirectories(PrivateFolder))
        {
            try { Directory.Delete(folder, recursive: true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
