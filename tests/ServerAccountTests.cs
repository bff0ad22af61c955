/*
 * Drives the account features of TaltaTiaApiClient end to end against a TestServer started for
 * each test: registration and display names, authenticator sign-in and recovery codes, lockout
 * after wrong passwords, password reset through the server's outbox, access-token refresh,
 * refresh-token reuse, and data export. Time moves forward through server.Store.ClockOffset
 * instead of waiting. A local TOTP routine computes the codes the server expects from the shared
 * key it hands out.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using TaltaTia.Contracts;
using TaltaTia.Desktop.Services;

namespace TaltaTia.Tests;

/// <summary>The launcher's account jobs through TaltaTiaApiClient against the stand-in server.</summary>
public class ServerAccountTests
{
    /// <summary>
    /// Shared password; at 15 characters it passes the 8-character minimum that the "short"
    /// password below fails.
    /// </summary>
    private const string Password = "correct horse 1";

    /// <summary>
    /// Registers and then signs in, returning a signed-in client; passing a session store lets a
    /// test read or copy the saved session.
    /// </summary>
    private static async Task<TaltaTiaApiClient> Registered(TestServer server, string email, ISessionStore? session = null)
    {
        var api = new TaltaTiaApiClient(server.Http(), session);
        await api.RegisterAsync(email, Password);
        await api.LoginAsync(email, Password);
        return api;
    }

    [Fact]
    public async Task RegisterSignInAndChooseAName()
    {
        await using var server = await TestServer.StartAsync();
        var api = await Registered(server, "ann@example.com");
        Assert.True(api.IsSignedIn);
        Assert.False((await api.GetProfileAsync()).NameChosen);
        var saved = await api.UpdateProfileAsync(new UpdateProfileRequest("Ann", "Hi", null));
        Assert.True(saved.NameChosen);
        // Registering the same address again in a different letter case is refused, so emails are
        // compared without regard to case.
        var again = await Assert.ThrowsAsync<ApiException>(() => api.RegisterAsync("ANN@example.com", Password));
        Assert.Contains("already", again.Message);
        var weak = await Assert.ThrowsAsync<ApiException>(() => api.RegisterAsync("bob@example.com", "short"));
        Assert.Contains("8 characters", weak.Message);
    }

    [Fact]
    public async Task TwoFactorSignInTakesTheAuthenticatorCode()
    {
        await using var server = await TestServer.StartAsync();
        var api = await Registered(server, "ann@example.com");
        var setup = await api.StartTwoFactorSetupAsync();
        Assert.StartsWith("otpauth://totp/", setup.OtpAuthUri);
        // The code is computed from the server's own clock (Store.Now), so it matches whatever
        // time the server holds; the result is the list of recovery codes.
        var recovery = await api.EnableTwoFactorAsync(AuthenticatorCode(setup.SharedKey, server.Store.Now), Password);

        var other = new TaltaTiaApiClient(server.Http());
        // A fresh client with the right password but no code gets TwoFactorRequiredException, a
        // different exception type from the ApiException that a wrong code gets.
        await Assert.ThrowsAsync<TwoFactorRequiredException>(() => other.LoginAsync("ann@example.com", Password));
        await Assert.ThrowsAsync<ApiException>(() => other.LoginAsync("ann@example.com", Password, "000000", null));
        var code = AuthenticatorCode(setup.SharedKey, server.Store.Now);
        // The six digits split by a space still sign in, so whitespace inside the code is
        // tolerated.
        await other.LoginAsync("ann@example.com", Password, code[..3] + " " + code[3..], null);
        Assert.True(other.IsSignedIn);
        // A recovery code works once.
        await new TaltaTiaApiClient(server.Http()).LoginAsync("ann@example.com", Password, null, recovery[0]);
        await Assert.ThrowsAsync<ApiException>(() => new TaltaTiaApiClient(server.Http()).LoginAsync("ann@example.com", Password, null, recovery[0]));
    }

    [Fact]
    public async Task RepeatedWrongPasswordsLockTheAccount()
    {
        await using var server = await TestServer.StartAsync();
        await Registered(server, "ann@example.com");
        var api = new TaltaTiaApiClient(server.Http());
        // The first four wrong attempts each get the generic message.
        for (var i = 0; i < 4; i++)
            Assert.Equal("Wrong email or password.", (await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("ann@example.com", "wrong password"))).Message);
        // The fifth wrong attempt is also refused, and after it even the right password is refused
        // with a ten-minute lock.
        await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("ann@example.com", "wrong password"));
        var locked = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("ann@example.com", Password));
        Assert.Contains("locked for 10 minutes", locked.Message);
    }

    [Fact]
    public async Task PasswordResetWithThePrintedCodeUnlocksAndSignsEveryoneOut()
    {
        await using var server = await TestServer.StartAsync();
        var signedIn = await Registered(server, "ann@example.com");
        var api = new TaltaTiaApiClient(server.Http());
        // Five wrong passwords lock the account first, so the test shows that a reset lifts the
        // lock.
        for (var i = 0; i < 5; i++) await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("ann@example.com", "wrong password"));

        await api.ForgotPasswordAsync("ann@example.com");
        // An unknown address raises no error but sends nothing, so the outbox holds exactly one
        // message.
        await api.ForgotPasswordAsync("nobody@example.com");
        var (to, text) = Assert.Single(server.Store.Outbox);
        Assert.Equal("ann@example.com", to);
        // The reset code is the first standalone run of eight digits in the message text.
        var code = System.Text.RegularExpressions.Regex.Match(text, @"\b\d{8}\b").Value;
        await Assert.ThrowsAsync<ApiException>(() => api.ResetPasswordAsync("ann@example.com", "00000000", "new password 2"));
        await api.ResetPasswordAsync("ann@example.com", code, "new password 2");

        await api.LoginAsync("ann@example.com", "new password 2");
        // The client that signed in before the reset is refused and left signed out, because the
        // reset ended its session.
        await Assert.ThrowsAsync<ApiException>(() => signedIn.GetSecurityAsync());
        Assert.False(signedIn.IsSignedIn);
    }

    [Fact]
    public async Task AnExpiredAccessTokenIsRefreshed()
    {
        await using var server = await TestServer.StartAsync();
        var api = await Registered(server, "ann@example.com");
        // The test relies on 20 minutes outliving the access token, so this call has to refresh
        // it; it still succeeds and the client stays signed in.
        server.Store.ClockOffset += TimeSpan.FromMinutes(20);
        Assert.Equal("ann@example.com", (await api.GetSecurityAsync()).Email);
        Assert.True(api.IsSignedIn);
    }

    [Fact]
    public async Task AReusedRefreshTokenSignsTheClientOut()
    {
        await using var server = await TestServer.StartAsync();
        var session = new MemorySessionStore();
        var first = await Registered(server, "ann@example.com", session);
        // A second launcher restores the same session and spends its refresh token.
        var copy = new MemorySessionStore();
        // Both clients now start from the same saved tokens, but each has its own store.
        copy.Save(session.Load()!);
        var second = new TaltaTiaApiClient(server.Http(), copy);
        Assert.True(second.RestoreSession());
        await second.GetSecurityAsync();

        // After the jump both clients need a refresh, and the first still holds the refresh token
        // the second already spent; the first is signed out and its store cleared, while the
        // second keeps working.
        server.Store.ClockOffset += TimeSpan.FromMinutes(20);
        var ex = await Assert.ThrowsAsync<ApiException>(() => first.GetSecurityAsync());
        Assert.Contains("session has expired", ex.Message);
        Assert.False(first.IsSignedIn);
        Assert.Null(session.Load());
        await second.GetSecurityAsync();
    }

    [Fact]
    public async Task ExportIsAZipOfTheAccountsData()
    {
        await using var server = await TestServer.StartAsync();
        var api = await Registered(server, "ann@example.com");
        await Assert.ThrowsAsync<ApiException>(() => api.DownloadMyDataAsync("wrong password"));
        var zip = await api.DownloadMyDataAsync(Password);
        // A zip archive begins with the two bytes 'P' and 'K'.
        Assert.Equal("PK"u8.ToArray(), zip[..2]);
        using var archive = new ZipArchive(new MemoryStream(zip));
        Assert.Contains(archive.Entries, e => e.Name == "account.json");
    }

    /// <summary>What an authenticator app shows (RFC 6238: HMAC-SHA-1, 30 s, 6 digits) for a base32 key.</summary>
    private static string AuthenticatorCode(string base32Key, DateTime utc)
    {
        // Each base32 character becomes its 5-bit index, so 'B' at index 1 gives 00001; the bits
        // of all characters are joined into one string.
        var bits = string.Concat(base32Key.Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
        // Whole bytes are read 8 bits at a time and any leftover bits are dropped; 16 characters
        // give 80 bits, which is a 10-byte key.
        var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        // The counter is the whole seconds since the Unix epoch divided by 30, so 90 seconds gives
        // 3.
        var counter = BitConverter.GetBytes((long)(utc - DateTime.UnixEpoch).TotalSeconds / 30);
        // On a little-endian machine, reversing gives the big-endian byte order that the counter
        // is hashed in.
        Array.Reverse(counter);
        var h = HMACSHA1.HashData(key, counter);
        // The low 4 bits of the last hash byte pick an offset from 0 to 15, and the 20-byte SHA-1
        // hash always leaves four bytes to read from there.
        var o = h[^1] & 15;
        // The top bit is masked off to keep a positive 31-bit number; the last six decimal digits
        // are then kept and zero-padded, so 1234 becomes 001234.
        return (((h[o] & 0x7f) << 24 | h[o + 1] << 16 | h[o + 2] << 8 | h[o + 3]) % 1_000_000).ToString("D6");
    }
}
