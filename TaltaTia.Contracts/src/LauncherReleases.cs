/*
 * Holds the launcher's self-update rules: which channels exist and which releases each channel is
 * served, a strict three-part version parse behind every newer-than check, and the release-notes
 * shape check. CanonicalBytes flattens a release into one UTF-8 string, Sign signs it with ECDSA
 * over SHA-256, and Verify rebuilds those bytes, finds the trusted key by KeyId, checks that key
 * with ManifestSigning.IsConsistent and then verifies. Key ids and the algorithm name come from
 * ManifestSigning, so both signature families share one key format.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TaltaTia.Contracts;

/// <summary>Body that publishes a signed launcher release.</summary>
public sealed record CreateLauncherReleaseRequest(
    string Version,
    string Channel,
    string Platform,
    string Executable,
    string Notes,
    List<BuildFileDto> Files,
    string Signature,
    string KeyId);

/// <summary>
/// The launcher's own self-update feed — the answer to "which launcher does an
/// audience install", and what the old launcher reads mid-session to offer the
/// upgrade. One maintained channel (<see cref="Stable"/>) with a <see cref="Beta"/>
/// pre-release sibling; releases are immutable once published.
/// </summary>
public static class LauncherReleases
{
    public const string Stable = "stable";
    public const string Beta = "beta";
    public const string WindowsX64 = "win-x64";

    /// <summary>Release notes the upgrade offer shows. Bounded so a bad build
    /// can't ship a megabyte of text into every launcher's update check.</summary>
    public const int MaxNotes = 4_000;

    /// <summary>
    /// Lists the same two values that IsChannel tests, but the two are written separately, so a new
    /// channel has to be added to both.
    /// </summary>
    public static readonly string[] Channels = [Stable, Beta];

    public static bool IsChannel(string c) => c == Stable || c == Beta;

    /// <summary>Which release serves a requested channel: beta sees stable too,
    /// stable never sees beta.</summary>
    public static bool ChannelServes(string requested, string releaseChannel) =>
        releaseChannel == requested || (requested == Beta && releaseChannel == Stable);

    /// <summary>
    /// Exactly three non-negative integers of at most five digits each — the only
    /// shape version comparison admits, so "newer" is always a real question and
    /// never a string accident.
    /// </summary>
    public static bool TryParseVersion(string? s, out Version version)
    {
        version = new Version(0, 0, 0);
        var parts = (s ?? "").Split('.');
        if (parts.Length != 3) return false;

        var nums = new int[3];
        for (var i = 0; i < 3; i++)
        {
            // Five digits cap a part at 99999, far below int.MaxValue, so parsing cannot overflow;
            // an empty part, as in "1..3", is rejected here.
            if (parts[i].Length > 5 || parts[i].Length == 0) return false;
            if (!parts[i].All(char.IsAsciiDigit)) return false; // no signs, no spaces
            // Leading zeros pass, so "1.02.0" parses to the same Version as "1.2.0", and neither
            // is newer than the other.
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out nums[i]))
                return false;
        }

        // Every version that gets compared is built here with three components, so Version
        // compares them as numbers: 1.10.0 is newer than 1.9.0, where a string comparison would
        // put it lower.
        version = new Version(nums[0], nums[1], nums[2]);
        return true;
    }

    /// <summary>Strictly newer than <paramref name="current"/>. False when either
    /// side doesn't parse — an unknown version never claims there's an upgrade.</summary>
    public static bool IsNewer(string? candidate, string? current) =>
        TryParseVersion(candidate, out var c) && TryParseVersion(current, out var cur) && c > cur;

    /// <summary>The shape rule for notes, decided in one place so the server that
    /// stores a launcher release's notes and the ceremony that signs the build that
    /// prints them can never disagree. Null when valid, else why; missing notes are
    /// not valid. Line breaks are the one control character that survives — a
    /// changelog is lines; every other control character (bell, carriage return,
    /// vertical tab, form feed) is an invitation to forge a neighbouring line in
    /// the upgrade offer.</summary>
    public static string? ValidateNotes(string? notes) =>
        notes is not null && notes.Length <= MaxNotes && !notes.Any(ch => char.IsControl(ch) && ch != '\n')
            ? null
            : $"Release notes: at most {MaxNotes} characters (line breaks allowed).";

    /// <summary>
    /// Everything a launcher release answers for, in one canonical byte string —
    /// identity first, then the files ordered by path (bytewise), so the same
    /// release always canonicalizes identically whatever order the body listed
    /// them in. Binding the channel and notes is the point: the endpoint is
    /// anonymous and the feed is auto-served, so without them the signed bytes
    /// would sanction nothing a network attacker couldn't already do.
    /// </summary>
    public static byte[] CanonicalBytes(string version, string channel, string platform,
        string executable, string notes, IEnumerable<BuildFileDto> files)
    {
        // The leading tag differs from ManifestSigning's, so a launcher release and a manifest
        // never produce the same bytes.
        var sb = new StringBuilder("taltatia-launcher-release/1\n");
        sb.Append(channel).Append('\n');
        sb.Append(platform).Append('\n');
        sb.Append(version).Append('\n');
        sb.Append(executable).Append('\n');
        // Notes enter as the 64-character lowercase hex SHA-256 of their UTF-8, which keeps their
        // permitted line breaks out of this newline-separated layout.
        sb.Append(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(notes)))).Append('\n');
        // The ordinal sort gives an order that does not depend on culture; OrderBy is stable, so
        // entries sharing a path keep their input order, and Size uses the invariant culture so no
        // separators appear.
        foreach (var f in files.OrderBy(f => f.Path, StringComparer.Ordinal))
            sb.Append(f.Path).Append('\t')
              .Append(f.Size.ToString(CultureInfo.InvariantCulture)).Append('\t')
              .Append(f.Sha256).Append('\n');
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Signature and KeyId are left out because they are what gets computed over these bytes.
    /// </summary>
    public static byte[] CanonicalBytes(LauncherReleaseDto r)
        => CanonicalBytes(r.Version, r.Channel, r.Platform, r.Executable, r.Notes, r.Files);

    // ---------- Signing & verification (mirrors ManifestSigning deliberately) ----------

    public static string Sign(byte[] canonical, ECDsa key)
        => Convert.ToBase64String(key.SignData(canonical, HashAlgorithmName.SHA256));

    /// <summary>The verifiable public half — see <see cref="ManifestSigning.KeyIdOf"/>.</summary>
    public static SigningKeyDto PublicKeyOf(ECDsa key)
    {
        // The DER SubjectPublicKeyInfo is both the published key and the input to the key id,
        // which is the first 16 hex characters of its SHA-256.
        var spki = key.ExportSubjectPublicKeyInfo();
        return new SigningKeyDto(ManifestSigning.KeyIdOf(spki), ManifestSigning.Algorithm, Convert.ToBase64String(spki));
    }

    public static bool Verify(LauncherReleaseDto r, IEnumerable<SigningKeyDto> trusted) =>
        Verify(CanonicalBytes(r), r.Signature, r.KeyId, trusted);

    public static bool Verify(byte[] canonical, string? signature, string keyId, IEnumerable<SigningKeyDto> trusted)
    {
        if (string.IsNullOrEmpty(signature)) return false;
        var key = trusted.FirstOrDefault(k => k.KeyId == keyId);
        // IsConsistent rechecks the algorithm name, the 256-bit size and that the id matches the
        // key bytes, so a mislabelled entry in the trusted list cannot be used.
        if (key is null || !ManifestSigning.IsConsistent(key)) return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.PublicKey), out _);
            return ecdsa.VerifyData(canonical, Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            // Bad base64 or a key that will not import yields false instead of an exception.
            return false;
        }
    }
}
