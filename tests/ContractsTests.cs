/*
 * Checks the shared contract rules without a server: manifest and launcher-release signatures over
 * canonical bytes, price parsing and formatting in minor units, media kind detection from leading
 * bytes with size caps per kind, and build manifest validation. Each test calls the static rule
 * classes directly and compares their results, so a failure points at one rule.
 */
using System.Security.Cryptography;
using TaltaTia.Contracts;

namespace TaltaTia.Tests;

public class ContractsTests
{
    /// <summary>
    /// Two files listed out of path order, shared by both signing tests; the manifest test reverses
    /// them to show that file order is not part of what is signed.
    /// </summary>
    static readonly List<BuildFileDto> Files =
    [
        new("b/game.exe", 3, new string('b', 64)),
        new("a.dat", 5, new string('a', 64)),
    ];

    [Fact]
    public void Manifest_signature_verifies_and_any_change_or_other_key_fails()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pub = LauncherReleases.PublicKeyOf(key);
        var m = new InstallManifestDto(Guid.NewGuid(), "g", "G", Guid.NewGuid(), "1.0", "b/game.exe", Files);
        // The signature is computed over CanonicalBytes of the unsigned manifest, and only then
        // are Signature and KeyId set on a copy. Verify therefore has to leave those two fields
        // out of the bytes it checks, or no signed manifest could verify.
        m = m with { Signature = LauncherReleases.Sign(ManifestSigning.CanonicalBytes(m), key), KeyId = pub.KeyId };

        Assert.True(ManifestSigning.Verify(m with { Files = [Files[1], Files[0]] }, pub));   // file order doesn't matter
        // A change to any signed field, BuildId here, breaks verification, and so do a missing
        // signature and a different key.
        Assert.False(ManifestSigning.Verify(m with { BuildId = Guid.NewGuid() }, pub));
        Assert.False(ManifestSigning.Verify(m with { Signature = null }, pub));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.False(ManifestSigning.Verify(m, LauncherReleases.PublicKeyOf(other)));
        // IsConsistent rejects a public key whose KeyId has been replaced, so a key id has to
        // match the key it comes with.
        Assert.False(ManifestSigning.IsConsistent(pub with { KeyId = "0000000000000000" }));
    }

    [Fact]
    public void Launcher_release_verifies_only_against_a_trusted_key()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pub = LauncherReleases.PublicKeyOf(key);
        // The release starts with an empty signature and the signing key's id, and the signature
        // is computed over CanonicalBytes of that unsigned form.
        var r = new LauncherReleaseDto(Guid.NewGuid(), "1.2.0", "stable", "win-x64", "TaltaTia.exe", "notes", Files, "", pub.KeyId, null);
        r = r with { Signature = LauncherReleases.Sign(LauncherReleases.CanonicalBytes(r), key) };

        // Verify takes a list of trusted keys and succeeds only when the signing key is in it;
        // Notes and Channel are both covered by the signature, and an empty list fails.
        Assert.True(LauncherReleases.Verify(r, [pub]));
        Assert.False(LauncherReleases.Verify(r with { Notes = "other" }, [pub]));
        Assert.False(LauncherReleases.Verify(r with { Channel = "beta" }, [pub]));
        Assert.False(LauncherReleases.Verify(r, []));
        // IsNewer is strict: an equal version is not newer.
        Assert.True(LauncherReleases.IsNewer("1.3.0", "1.2.9"));
        Assert.False(LauncherReleases.IsNewer("1.2.0", "1.2.0"));
    }

    [Theory]
    [InlineData("19.99", 1999L)]
    [InlineData("$5", 500L)]
    [InlineData("19.999", null)]
    [InlineData("-5", null)]
    [InlineData("100000", null)]
    public void Price_parses_typed_text_into_minor_units(string text, long? minor)
        => Assert.Equal(minor, PriceRules.Parse(text));

    [Fact]
    public void Price_formats_with_symbol_and_two_places()
    {
        // Known currencies get their symbol as a prefix, an unknown one falls back to its code and
        // a space, and every case shows two decimal places, so 100 minor units of JPY reads
        // "1.00".
        Assert.Equal("$19.99", PriceRules.Format(1999, "USD"));
        Assert.Equal("CA$5.00", PriceRules.Format(500, "CAD"));
        Assert.Equal("JPY 1.00", PriceRules.Format(100, "JPY"));
    }

    [Fact]
    public void Media_is_sniffed_from_its_first_bytes_and_capped_by_kind()
    {
        // Each kind is recognised from its first bytes and trailing bytes are ignored; an unknown
        // signature and an input too short to match give null.
        Assert.Equal(MediaRules.Png, MediaRules.Sniff([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0]));
        Assert.Equal(MediaRules.Jpeg, MediaRules.Sniff([0xFF, 0xD8, 0xFF, 0xE0]));
        Assert.Equal(MediaRules.WebP, MediaRules.Sniff("RIFF\0\0\0\0WEBPVP8 "u8));
        Assert.Equal(MediaRules.Mp4, MediaRules.Sniff([0, 0, 0, 0x18, .. "ftypmp42"u8]));
        Assert.Null(MediaRules.Sniff("GIF89a"u8));
        Assert.Null(MediaRules.Sniff([0x89, 0x50]));
        Assert.Equal(MediaRules.MaxImageSize, MediaRules.MaxSizeFor("screenshot"));
        Assert.Equal(MediaRules.MaxVideoSize, MediaRules.MaxSizeFor(MediaRules.Video));
        Assert.False(MediaRules.IsKind("Header"));
    }

    [Fact]
    public void Build_manifest_validation_reports_the_first_problem()
    {
        // Each call breaks one rule and expects that rule's message; the valid build shows that a
        // zero-byte file is allowed.
        string sha = new('0', 64);
        Assert.Null(BuildRules.Validate("1.0.2-beta", "Game.exe", [new("Game.exe", 1, sha), new("data/a.pak", 0, sha)]));
        Assert.StartsWith("Version", BuildRules.Validate("-rc", "Game.exe", [new("Game.exe", 1, sha)]));
        Assert.Equal("The build has no files.", BuildRules.Validate("1", "Game.exe", []));
        Assert.StartsWith("Unsafe", BuildRules.Validate("1", "Game.exe", [new("../Game.exe", 1, sha)]));
        // A path that climbs out of the build folder and a Windows reserved device name both count
        // as unsafe.
        Assert.StartsWith("Unsafe", BuildRules.Validate("1", "Game.exe", [new("con.txt", 1, sha)]));
        // Paths are compared ignoring case, hashes must be lowercase hex, the ".taltatia" folder
        // is reserved, and one path cannot be both a file and the parent of another.
        Assert.StartsWith("Duplicate", BuildRules.Validate("1", "Game.exe", [new("Game.exe", 1, sha), new("game.EXE", 1, sha)]));
        Assert.StartsWith("Reserved", BuildRules.Validate("1", "Game.exe", [new("Game.exe", 1, sha), new(".taltatia/x", 1, sha)]));
        Assert.StartsWith("Bad SHA-256", BuildRules.Validate("1", "Game.exe", [new("Game.exe", 1, sha.ToUpperInvariant().Replace('0', 'A'))]));
        Assert.Contains("both a file and a folder", BuildRules.Validate("1", "a/x.exe", [new("a", 1, sha), new("a/x.exe", 1, sha)]));
        // The executable has to be one of the listed files, and even a listed one can fail a
        // further executable rule, as "run.sh" does.
        Assert.StartsWith("Pick", BuildRules.Validate("1", "Other.exe", [new("Game.exe", 1, sha)]));
        Assert.StartsWith("The executable must", BuildRules.Validate("1", "run.sh", [new("run.sh", 1, sha)]));
    }
}
