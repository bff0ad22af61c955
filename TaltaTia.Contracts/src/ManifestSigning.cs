/*
 * Reduces an install manifest to canonical bytes, derives key ids from public-key bytes, and
 * checks that a key record agrees with itself before any verification uses it. Verify rebuilds the
 * bytes from the manifest's fields, requires the manifest's KeyId to match the supplied key and
 * that key to pass IsConsistent, then checks the ECDSA signature over SHA-256.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TaltaTia.Contracts;

/// <summary>A public signing key: its id, algorithm and base64 SubjectPublicKeyInfo.</summary>
public sealed record SigningKeyDto(string KeyId, string Algorithm, string PublicKey);

/// <summary>
/// Canonical manifest signing — one byte format, signed and
/// verified everywhere, so signatures survive re-serialization. The distribution
/// Backend signs with its release key at presentation time; the launcher verifies
/// against a public-key pin it ships. A build group's current build is a control-plane
/// decision, so the signature travels at the Backend/edge rather than on the stored
/// manifest, and the key id records which key signed.
/// </summary>
public static class ManifestSigning
{
    /// <summary>
    /// The one algorithm name IsConsistent accepts; LauncherReleases labels its keys with the same
    /// name.
    /// </summary>
    public const string Algorithm = "ECDSA-P256-SHA256";

    /// <summary>
    /// Identity and move target first, then the files ordered by path (bytewise), so the
    /// same manifest always canonicalizes identically whatever order it was built in.
    /// The game and target build ride along because manifests are shared across games:
    /// without them a signature for one build's files would stand equally well for any
    /// build with byte-identical contents.
    /// </summary>
    public static byte[] CanonicalBytes(Guid gameId, Guid buildId, string version,
        string executable, IEnumerable<BuildFileDto> files)
    {
        var sb = new StringBuilder("taltatia-manifest/1\n");
        // Format "D" gives the lowercase hyphenated 36-character form, so a given Guid always
        // writes the same text.
        sb.Append(gameId.ToString("D")).Append('\n');
        sb.Append(buildId.ToString("D")).Append('\n');
        sb.Append(version).Append('\n');
        sb.Append(executable).Append('\n');
        // File lines use the same tab-separated layout and ordinal sort as launcher releases.
        foreach (var f in files.OrderBy(f => f.Path, StringComparer.Ordinal))
            sb.Append(f.Path).Append('\t')
              .Append(f.Size.ToString(CultureInfo.InvariantCulture)).Append('\t')
              .Append(f.Sha256).Append('\n');
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Signature and KeyId stay outside the bytes they cover.
    /// </summary>
    public static byte[] CanonicalBytes(InstallManifestDto m)
        => CanonicalBytes(m.GameId, m.BuildId, m.Version, m.Executable, m.Files);

    /// <summary>Key identity is the hash of its SubjectPublicKeyInfo, so pins and
    /// manifests can reference a key without shipping it — and a mismatch is caught
    /// against the key's own bytes rather than trusted on the wire.</summary>
    public static string KeyIdOf(byte[] subjectPublicKeyInfo) =>
        Convert.ToHexStringLower(SHA256.HashData(subjectPublicKeyInfo))[..16];

    /// <summary>
    /// Whether a key's id, algorithm, and public key agree with one another. Without
    /// this, a pin or manifest that names a key id alongside someone else's key bytes
    /// would pass id-keyed checks and then verify against the wrong key.
    /// </summary>
    public static bool IsConsistent(SigningKeyDto key)
    {
        try
        {
            // Checked before decoding, so a wrong label fails without touching the key bytes.
            if (key.Algorithm != Algorithm) return false;
            var der = Convert.FromBase64String(key.PublicKey);
            using var ecdsa = ECDsa.Create();
            // Malformed DER or a key that is not EC throws CryptographicException, which the catch
            // turns into false.
            ecdsa.ImportSubjectPublicKeyInfo(der, out _);
            // The id is recomputed from the decoded bytes and must equal the first 16 hex
            // characters of their SHA-256; the key must also be 256-bit.
            return ecdsa.KeySize == 256 && KeyIdOf(der) == key.KeyId;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>True when the signature over the canonical bytes verifies with the
    /// given public key. A build without a signature never verifies.</summary>
    public static bool Verify(InstallManifestDto m, SigningKeyDto key)
    {
        // Here the caller chooses the key, unlike LauncherReleases.Verify, which searches a list;
        // a KeyId mismatch fails even when the key itself would verify.
        if (m.Signature is null || m.KeyId != key.KeyId || !IsConsistent(key)) return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.PublicKey), out _);
            // A change to any canonical field, such as the build id, changes the bytes and fails
            // verification; a signature that is not base64 throws FormatException, which is caught
            // below.
            return ecdsa.VerifyData(CanonicalBytes(m), Convert.FromBase64String(m.Signature), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }
}
