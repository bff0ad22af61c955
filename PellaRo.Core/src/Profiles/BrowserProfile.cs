namespace PellaRo.Core.Profiles;

/// <summary>
/// A browser profile: the folder holding its cookies, cache and sign-ins. A persistent profile
/// keeps its folder; a private one's folder is wiped when its session ends.
/// </summary>
public sealed class BrowserProfile
{
    private BrowserProfile(string name, string dataFolder, bool isPrivate)
    {
        Name = name;
        DataFolder = dataFolder;
        IsPrivate = isPrivate;
    }

    /// <summary>The folder name the profile is stored under.</summary>
    public string Name { get; }

    /// <summary>The engine's user-data folder for this profile.</summary>
    public string DataFolder { get; }

    public bool IsPrivate { get; }

    /// <summary>
    /// The named profile. The name comes from the user's settings, so anything but letters,
    /// digits, '-' and '_' becomes '_' and it can't leave the profiles folder; an empty name is
    /// "Default".
    /// </summary>
    public static BrowserProfile Persistent(PellaRoStorage storage, string name)
    {
        var safe = new string((name ?? "").Trim().Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
        if (safe.Length > 64) safe = safe[..64];
        if (safe.Length == 0) safe = "Default";
        return new(safe, Path.Combine(storage.ProfilesFolder, safe), isPrivate: false);
    }

    /// <summary>A fresh private profile in its own folder.</summary>
    public static BrowserProfile Private(PellaRoStorage storage)
    {
        var name = Guid.NewGuid().ToString("N");
        return new(name, Path.Combine(storage.PrivateFolder, name), isPrivate: true);
    }

    /// <summary>
    /// Deletes a private profile's folder. False when this isn't a private profile or the folder
    /// couldn't be deleted (still in use); true when it is gone.
    /// </summary>
    public bool TryDeletePrivateData()
    {
        if (!IsPrivate) return false;
        try
        {
            if (Directory.Exists(DataFolder)) Directory.Delete(DataFolder, recursive: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
