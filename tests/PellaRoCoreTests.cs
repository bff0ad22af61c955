/*
 * Unit tests for four PellaRo.Core pieces, each called directly with no server: the navigation
 * policy's verdict for each kind of address, the download policy's folder containment and hashing,
 * profile folder naming and private-data deletion under one storage root, and the web message
 * gate's checks in their order. Tests that touch the disk make their own temporary folders with
 * Directory.CreateTempSubdirectory.
 */
using PellaRo.Core.Downloads;
using PellaRo.Core.Navigation;
using PellaRo.Core.Profiles;
using PellaRo.Core.Security;

namespace TaltaTia.Tests;

public class PellaRoCoreTests
{
    /// <summary>
    /// Each row pairs an address with its expected verdict: https and about:blank are allowed,
    /// mailto gets its own protocol verdict, and javascript or unparsable text is denied.
    /// </summary>
    [Theory]
    [InlineData("https://example.com/a", NavigationVerdict.Allow)]
    [InlineData("about:blank", NavigationVerdict.Allow)]
    [InlineData("mailto:someone@example.com", NavigationVerdict.DeniedProtocol)]
    [InlineData("javascript:alert(1)", NavigationVerdict.Denied)]
    [InlineData("not a url", NavigationVerdict.Denied)]
    public void NavigationPolicyGivesEachKindOfAddressItsVerdict(string url, NavigationVerdict expected)
    {
        var policy = new NavigationPolicy();
        var (verdict, reason) = policy.Evaluate(url);
        Assert.Equal(expected, verdict);
        // The reason string is empty exactly when the verdict is Allow, so every refusal carries
        // some explanation.
        Assert.Equal(verdict == NavigationVerdict.Allow, reason.Length == 0);
        // These two checks do not depend on the row: the home.pellaro host counts as internal and
        // an outside host does not.
        Assert.True(policy.IsInternal("https://home.pellaro/start"));
        Assert.False(policy.IsInternal("https://example.com/"));
    }

    [Fact]
    public async Task DownloadPolicyAllowsWarnsOrBlocksAndHashes()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var policy = new DownloadPolicy();
        // An archive saved directly inside the download folder is allowed; the last argument is a
        // size, given as 10 here and as null in the next call.
        Assert.Equal(DownloadDecision.Allow, policy.Evaluate("https://x/a.zip", Path.Combine(folder, "a.zip"), folder, 10).Decision);
        // An upper-case .EXE extension still triggers the open warning, so the extension check
        // ignores case.
        Assert.Equal(DownloadDecision.NeedsOpenWarning, policy.Evaluate("https://x/s.EXE", Path.Combine(folder, "s.EXE"), folder, null).Decision);
        // The '..' segment resolves to the folder's parent, which lies outside the download
        // folder.
        Assert.Equal(DownloadDecision.Block, policy.Evaluate("https://x/a.zip", Path.Combine(folder, "..", "a.zip"), folder, 10).Decision);
        // The sibling folder's path starts with the download folder's path as a string, yet it is
        // still blocked, so a plain prefix match would not be enough.
        Assert.Equal(DownloadDecision.Block, policy.Evaluate("https://x/a.zip", folder + "-other/a.zip", folder, 10).Decision);

        File.WriteAllText(Path.Combine(folder, "a.txt"), "abc");
        // The file holds the three bytes "abc", and the expected result is a 64-character
        // lowercase hex digest.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad",
            await DownloadPolicy.Sha256Async(Path.Combine(folder, "a.txt")));
    }

    [Fact]
    public void ProfilesGetSafeFoldersAndPrivateDataIsWiped()
    {
        var storage = new PellaRoStorage(Directory.CreateTempSubdirectory().FullName);
        var persistent = BrowserProfile.Persistent(storage, "../Work Stuff");
        // '../Work Stuff' becomes '___Work_Stuff': each dot, the slash and the space turn into an
        // underscore, so the name cannot climb out of the storage root.
        Assert.Equal("___Work_Stuff", Path.GetFileName(persistent.DataFolder));
        Assert.StartsWith(storage.Root, persistent.DataFolder);
        // A name that is only whitespace falls back to Default.
        Assert.Equal("Default", BrowserProfile.Persistent(storage, "  ").Name);
        // A persistent profile refuses private-data deletion and returns false.
        Assert.False(persistent.TryDeletePrivateData());

        var first = BrowserProfile.Private(storage);
        var second = BrowserProfile.Private(storage);
        // Only the first private folder gets a Cookies subfolder, so its deletion has to remove a
        // non-empty tree.
        Directory.CreateDirectory(Path.Combine(first.DataFolder, "Cookies"));
        Directory.CreateDirectory(second.DataFolder);
        Directory.CreateDirectory(persistent.DataFolder);
        Assert.True(first.TryDeletePrivateData());
        Assert.False(Directory.Exists(first.DataFolder));
        // Cleanup removes the second private folder, which was never wiped, and leaves the
        // persistent profile's folder in place.
        storage.CleanupStalePrivateProfiles();
        Assert.False(Directory.Exists(second.DataFolder));
        Assert.True(Directory.Exists(persistent.DataFolder));
    }

    [Fact]
    public void WebMessageGateChecksOriginThenSizeThenDepthThenType()
    {
        // The gate has two listed origins, one allowed message type and a 200-byte limit; the http
        // origin is listed, yet the test expects its messages to be refused.
        var gate = new WebMessageGate(["https://home.pellaro/", "http://plain.example/"], ["open"], maxBytes: 200);
        // Twenty nested arrays under the key a; at about 60 characters the message stays far below
        // 200 bytes, so only the depth limit can refuse it.
        var deep = "{\"type\":\"open\",\"a\":" + string.Concat(Enumerable.Repeat("[", 20)) + string.Concat(Enumerable.Repeat("]", 20)) + "}";

        Assert.False(gate.TryAccept("https://evil.example/", "{\"type\":\"open\"}", out _, out _));
        Assert.False(gate.TryAccept("http://plain.example/", "{\"type\":\"open\"}", out _, out _));
        // The origin and type are allowed here; the 200-character padding alone pushes the message
        // past maxBytes.
        Assert.False(gate.TryAccept("https://home.pellaro/x", "{\"type\":\"open\",\"p\":\"" + new string('x', 200) + "\"}", out _, out _));
        // Depth aborts the parse before the type is read; an unknown type is read, then refused.
        Assert.False(gate.TryAccept("https://home.pellaro/", deep, out var type, out _));
        Assert.Equal("", type);
        Assert.False(gate.TryAccept("https://home.pellaro/", "{\"type\":\"close\"}", out type, out _));
        Assert.Equal("close", type);
        // A sender address with a path is still accepted, so origins are matched without their
        // path.
        Assert.True(gate.TryAccept("https://home.pellaro/page", "{\"type\":\"open\",\"n\":1}", out type, out var payload));
        Assert.Equal(("open", 1), (type, payload.GetProperty("n").GetInt32()));
    }
}
