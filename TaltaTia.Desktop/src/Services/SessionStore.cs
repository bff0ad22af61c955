/*
 * Provides two ISessionStore implementations: one that holds the session only in memory, and one
 * that keeps it in a file encrypted with DPAPI for the current Windows user. On other systems the
 * file store loads nothing and saves nothing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TaltaTia.Desktop.Services;

public sealed record StoredSession(string Email, string RefreshToken, string ApiBaseUrl);

public sealed class MemorySessionStore : ISessionStore
{
    private StoredSession? _session;
    public StoredSession? Load() => _session;
    public void Save(StoredSession session) => _session = session;
    public void Clear() => _session = null;
}

// Refresh tokens are long-lived secrets. They're encrypted per Windows user, so a
// process running as that user can still read them, but another user cannot.
public sealed class DpapiSessionStore(string path) : ISessionStore
{
    // Entropy keeps these blobs apart from other DPAPI data of the same user.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TaltaTia.Session.v1");

    public string Path { get; } = path;

    public StoredSession? Load()
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(Path)) return null;
        try
        {
            // Decryption throws a CryptographicException when the blob was made by another user or
            // has been altered, and the catch below handles that.
            var raw = ProtectedData.Unprotect(File.ReadAllBytes(Path), Entropy, DataProtectionScope.CurrentUser);
            var session = JsonSerializer.Deserialize<StoredSession>(raw);
            // A session with any empty field is returned as null, but unlike an unreadable one,
            // its file is kept.
            return session is { Email.Length: > 0, RefreshToken.Length: > 0, ApiBaseUrl.Length: > 0 } ? session : null;
        }
        catch (Exception e) when (e is CryptographicException or JsonException or IOException)
        {
            Clear(); // unreadable or from another user - forget it rather than retrying forever
            return null;
        }
    }

    public void Save(StoredSession session)
    {
        if (!OperatingSystem.IsWindows()) return;
        // The code writes System.IO.Path here because the Path property of this class hides the
        // class.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(session), Entropy, DataProtectionScope.CurrentUser);
        // Write-then-swap: a crash mid-write can't corrupt the credential store.
        var tmp = Path + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, Path, overwrite: true);
    }

    public void Clear()
    {
        // Deleting a file that does not exist does not throw, so Clear also works when nothing is
        // stored.
        try { File.Delete(Path); } catch (IOException) { }
    }
}
