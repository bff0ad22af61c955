/*
 * Wraps the launcher's calls to the web services in typed methods and keeps the signed-in session
 * in memory. Every request passes through Send, which applies the 20-second ceiling and turns
 * network failures and timeouts into ApiException. Authenticated calls go through SendAuthed
 * first, which stamps the bearer token and, on a 401, refreshes once through TryRefreshAsync,
 * which a semaphore keeps to one refresh at a time. Replies are checked by EnsureOk, which lifts a
 * readable message out of a problem-details body. The session (_token plus Email) is written to
 * the optional store by Persist after sign-in, refresh or any token-returning mutation;
 * RestoreSession reloads only the refresh token and leaves the access token empty until the first
 * authenticated request.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using TaltaTia.Contracts;

namespace TaltaTia.Desktop.Services;

/// <summary>
/// The slice of the web-services API the desktop launcher uses. Holds the access token in memory only; the refresh token is the launcher's business.
/// </summary>
public sealed class TaltaTiaApiClient : IBuildDownloader, ILauncherReleaseSource
{
    // One ceiling for every ordinary request this client makes. Streamed responses and transfers go without it.
    // Why a ceiling at all: CancellationToken(default) parameters flow in from the UI layer, and a token that is never cancelled means a half-open socket or a server that stalls mid-response hangs the caller.
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Every route here is relative, and RestoreSession, Persist and the key pins all key on
    /// BaseAddress, so this client must come with its BaseAddress set.
    /// </summary>
    private HttpClient _http;
    /// <summary>
    /// Optional: when null, a sign-in lasts only as long as this object, RestoreSession finds
    /// nothing, and Persist and SignOut skip storage.
    /// </summary>
    private readonly ISessionStore? _store;
    /// <summary>
    /// Three states: null means signed out; an empty AccessToken means restored but not yet
    /// exchanged; anything else is a live pair Stamp can attach.
    /// </summary>
    private AccessTokenResponse? _token;
    /// <summary>
    /// Initial and maximum count of one make TryRefreshAsync a critical section, so only one
    /// refresh request is ever in flight.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// Keyed by the server origin string. The in-memory default means that, without a persistent
    /// store, a key is pinned only for this object's lifetime.
    /// </summary>
    private readonly IKeyPinStore _pins;

    /// <summary>
    /// Sends nothing and loads no session; RestoreSession is a separate step the caller takes
    /// afterwards.
    /// </summary>
    public TaltaTiaApiClient(HttpClient http, ISessionStore? store = null, IKeyPinStore? pins = null)
    {
        _http = http;
        _store = store;
        // Falling back to a fresh in-memory store means GetInstallManifestAsync can always read
        // and write pins, even when the caller passes none.
        _pins = pins ?? new MemoryKeyPinStore();
    }

    /// <summary>The server's origin; the launcher's manifest URLs resolve against it.</summary>
    public Uri BaseAddress => _http.BaseAddress!;
    /// <summary>
    /// True from RestoreSession onward even though no access token exists yet, so this does not
    /// mean the server has accepted the session.
    /// </summary>
    public bool IsSignedIn => _token is not null;
    public string? Email { get; private set; }

    /// <summary>Raised whenever the signed-in session starts, changes or ends.</summary>
    public event EventHandler? SessionChanged;

    /// <summary>Restores a remembered sign-in. The refresh token is exchanged for an access token on the next request that needs one, so restoring costs no network round trip. A session for a different server is forgotten rather than used.</summary>
    public bool RestoreSession()
    {
        // A null _store makes stored null, so a client without a store returns false here without
        // touching any state.
        var stored = _store?.Load();
        if (stored is null) return false;
        // Compared with BaseAddress.ToString(), the same form Persist saves, ignoring case; a
        // session saved while talking to one host is dropped when this client points at another.
        if (!string.Equals(stored.ApiBaseUrl, BaseAddress.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            // _store cannot be null here, because stored came from it.
            _store!.Clear();
            return false;
        }
        // A placeholder pair: the empty access token makes SendAuthed call TryRefreshAsync before
        // the first authenticated send, and the refresh token is the only part that matters.
        _token = new AccessTokenResponse("Bearer", "", 0, stored.RefreshToken);
        Email = stored.Email;
        // Raised after both _token and Email are set, so handlers reading IsSignedIn and Email see
        // the restored state.
        SessionChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Whether the web-services are reachable. A failure of any kind reads as unavailable so the launcher can fall back to whatever build is already on disk.
    /// </summary>
    // The probe gets its own short ceiling so a half-open connection cannot pin the caller.
    public async Task<bool> IsHealthyAsync(CancellationToken ct = default)
    {
        try
        {
            // Linked, so either the caller's cancellation or the 3-second cap ends the probe. This
            // bypasses Send, so it raises no ApiException and is not bound by the 20-second
            // ceiling.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(3));
            // Any non-2xx status, such as 503, reads as unhealthy, the same as a network failure
            // or a timeout.
            using var resp = await _http.GetAsync("/health/live", cts.Token);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>Registers an account.</summary>
    public async Task RegisterAsync(string email, string password, CancellationToken ct = default)
    {
        // Unauthenticated: goes through Send directly, so it works while signed out and carries no
        // token.
        using var resp = await Send(t => _http.PostAsJsonAsync("/api/auth/register", new RegisterRequest(email, password), t), ct);
        // A refused registration raises the server's own validation text through EnsureOk, for
        // example the messages listed under errors.
        await EnsureOk(resp, ct);
    }

    /// <summary>Signs in and remembers the session. Throws <see cref="TwoFactorRequiredException"/> without saving anything when the account needs a second factor and none was given, so the caller can ask for one and retry.</summary>
    public async Task LoginAsync(string email, string password, CancellationToken ct = default)
        => await LoginAsync(email, password, null, null, ct);

    /// <summary>Signs in with a second factor. <paramref name="twoFactorCode"/> is a six-digit code off the authenticator app; <paramref name="recoveryCode"/> is one of the account's single-use codes, for when neither is to hand.</summary>
    public async Task LoginAsync(string email, string password, string? twoFactorCode, string? recoveryCode, CancellationToken ct = default)
    {
        // The code is typed from the app display, which may print "123 456", so normalise what is sent. A recovery code keeps its characters; only the surrounding whitespace goes.
        var req = new LoginRequest(email, password,
            string.IsNullOrWhiteSpace(twoFactorCode) ? null : AccountRules.NormalizeAuthenticatorCode(twoFactorCode),
            string.IsNullOrWhiteSpace(recoveryCode) ? null : recoveryCode.Trim());
        // Sent through Send without a token; the 401 branch below runs before EnsureOk so refusals
        // at sign-in get their own messages.
        using var resp = await Send(t => _http.PostAsJsonAsync("/api/auth/login", req, t), ct);
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
        {
            // ProblemDetail yields null for a body that is not JSON, which falls through to the
            // generic credential message below.
            var detail = await ProblemDetail(resp, ct);
            // Thrown before any state changes, so nothing is saved and the caller can retry with
            // the same email and password plus a code.
            if (detail == "RequiresTwoFactor") throw new TwoFactorRequiredException();
            if (detail == "LockedOut")
            {
                // A lockout answers identically for a right password and a wrong one, so it must not read as "your password is wrong" even to the person who typed it.
                throw new ApiException("Too many wrong tries: this account is locked for 10 minutes. \"Forgot password?\" unlocks it.", resp.StatusCode);
            }
            // The message depends on whether any code was sent: with a code, the code is what
            // failed; without one, the email or password did.
            throw new ApiException(req.TwoFactorCode is not null || req.TwoFactorRecoveryCode is not null
                ? "That code didn't work. Use the newest code from your app, or a recovery code you haven't used."
                : "Wrong email or password.", resp.StatusCode);
        }
        // Failures other than 401, such as 400 or 500, take EnsureOk's normal message extraction.
        await EnsureOk(resp, ct);
        // A null body throws before _token is touched, so a failed read leaves any earlier session
        // as it was.
        _token = await resp.Content.ReadFromJsonAsync<AccessTokenResponse>(ct) ?? throw new ApiException("The server sent no token.");
        Email = email;
        // Persist needs both _token and Email set, which is why this follows the two assignments.
        Persist();
        // Raised last, once the new session is in memory and saved, so handlers see the finished
        // state.
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Local only: no request tells the server. TryRefreshAsync calls this when a refresh is
    /// refused, and DeleteAccountAsync after a deletion succeeds.
    /// </summary>
    public void SignOut()
    {
        // Clearing _token makes SendAuthed refuse every authenticated call with "Sign in first."
        // until the next sign-in or restore.
        _token = null;
        Email = null;
        // The remembered session goes too, so a later RestoreSession returns false.
        _store?.Clear();
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    // ----- Account: the signed-in player's own security and data. Each of these throws ApiException whose Message is already safe to show.

    // The account mutations that answer with a fresh AccessTokenResponse have it adopted immediately, so the next request this client makes carries a token the server will accept.

    /// <summary>Everything the account page shows about the account. Read-only.</summary>
    public Task<SecurityDto> GetSecurityAsync(CancellationToken ct = default)
        => GetAuthed<SecurityDto>("/api/account/security", ct);

    /// <summary>Changes the password and adopts the tokens the server returns.</summary>
    public async Task ChangePasswordAsync(string current, string next, CancellationToken ct = default)
        => Adopt(await Json<AccessTokenResponse>(HttpMethod.Post, "/api/account/password",
            new ChangePasswordRequest(current, next), ct));

    /// <summary>The "my account may be compromised" button: other sessions are signed out and this one adopts the fresh tokens.</summary>
    public async Task SignOutOtherDevicesAsync(CancellationToken ct = default)
        => Adopt(await Json<AccessTokenResponse>(HttpMethod.Post, "/api/account/sign-out-others", null, ct));

    /// <summary>Mails a reset code if the account exists. Unauthenticated on purpose: this is the screen a signed-out person reaches when they cannot get in.</summary>
    public async Task ForgotPasswordAsync(string email, CancellationToken ct = default)
    {
        // Unauthenticated, so it works while _token is null. It leaves the local session untouched
        // either way.
        using var resp = await Send(t => _http.PostAsJsonAsync("/api/account/password/forgot",
            new ForgotPasswordRequest(email), t), ct);
        // Only failure status matters; a successful reply carries nothing this method reads.
        await EnsureOk(resp, ct);
    }

    /// <summary>Redeems the code and sets the new password. Unauthenticated.</summary>
    public async Task ResetPasswordAsync(string email, string code, string newPassword, CancellationToken ct = default)
    {
        // Like the forgot step, this bypasses SendAuthed and does not sign in: no tokens are read
        // from the reply.
        using var resp = await Send(t => _http.PostAsJsonAsync("/api/account/password/reset",
            new ResetPasswordRequest(email, code, newPassword), t), ct);
        await EnsureOk(resp, ct);
    }

    // ----- Two-factor. Pending until EnableTwoFactorAsync answers correctly; the code that turns it on must be read off the secret StartTwoFactorSetupAsync returns, which is the point - proof the player's device can produce the codes.

    /// <summary>Begins turning on two-factor authentication.</summary>
    public Task<TwoFactorSetupDto> StartTwoFactorSetupAsync(CancellationToken ct = default)
        => Json<TwoFactorSetupDto>(HttpMethod.Post, "/api/account/two-factor/setup", null, ct);

    /// <summary>Turns two-factor on and returns the recovery codes. The tokens on the reply are adopted.</summary>
    public async Task<IReadOnlyList<string>> EnableTwoFactorAsync(string code, string password, CancellationToken ct = default)
    {
        // Json<T> throws on an empty body, so Adopt below is reached only with a deserialised
        // result.
        var result = await Json<TwoFactorEnabledDto>(HttpMethod.Post, "/api/account/two-factor/enable",
            new EnableTwoFactorRequest(code, password), ct);
        // Adopted before the codes are handed back, so the client already uses the new pair by the
        // time the caller shows them.
        Adopt(result.Tokens);
        return result.RecoveryCodes;
    }

    /// <summary>
    /// Needs the password; the pair the server answers with replaces the current one through Adopt.
    /// </summary>
    public async Task DisableTwoFactorAsync(string password, CancellationToken ct = default)
        => Adopt(await Json<AccessTokenResponse>(HttpMethod.Post, "/api/account/two-factor/disable",
            new PasswordConfirmRequest(password), ct));

    /// <summary>Replaces the recovery codes with a fresh set, for when the old ones have run out or been seen.</summary>
    public async Task<IReadOnlyList<string>> NewRecoveryCodesAsync(string password, CancellationToken ct = default)
        => (await Json<RecoveryCodesDto>(HttpMethod.Post, "/api/account/two-factor/recovery-codes",
            new PasswordConfirmRequest(password), ct)).Codes;

    /// <summary>Starts moving the account onto a new address. The destination is echoed so the dialog can say exactly where the code was sent.</summary>
    public async Task<string> StartEmailChangeAsync(string newEmail, string password, CancellationToken ct = default)
        => (await Json<EmailChangeStartedDto>(HttpMethod.Post, "/api/account/email/change",
            new ChangeEmailRequest(newEmail.Trim(), password), ct)).SentTo;

    /// <summary>Completes the move. Returns the new address, which the session's email is updated to.</summary>
    public async Task<string?> ConfirmEmailChangeAsync(string code, CancellationToken ct = default)
    {
        var tokens = await Json<AccessTokenResponse>(HttpMethod.Post, "/api/account/email/confirm",
            new ConfirmEmailRequest(code), ct);
        // Adopt saves under the old Email, because Email changes only below; the later Persist
        // rewrites the stored session with the new address.
        Adopt(tokens);
        // A second authenticated request, made with the token just adopted, reads back the address
        // the server now holds rather than reusing anything typed locally.
        var account = await GetSecurityAsync(ct);
        Email = account.Email;
        Persist();                    // The remembered session carries the email too, not just the refresh token.
        // Raised so views bound to Email pick up the new address.
        SessionChanged?.Invoke(this, EventArgs.Empty);
        return Email;
    }

    /// <summary>Gives up on the pending address before it is confirmed.</summary>
    public Task CancelEmailChangeAsync(CancellationToken ct = default)
        => NoContent(HttpMethod.Post, "/api/account/email/cancel", null, ct);

    /// <summary>
    /// Permanently deletes the account, then signs out; <paramref name="code"/> is the authenticator or recovery code a two-factor account must supply on top of <paramref name="password"/>.
    /// </summary>
    public async Task DeleteAccountAsync(string password, string? code, CancellationToken ct = default)
    {
        // NoContent throws on any failure, so SignOut runs only after the server confirms the
        // deletion. A blank code is sent as null and a given one is trimmed.
        await NoContent(HttpMethod.Post, "/api/account/delete", new DeleteAccountRequest(password, string.IsNullOrWhiteSpace(code) ? null : code.Trim()), ct);
        // Clears the in-memory session and the stored one, since the account they belong to no
        // longer exists.
        SignOut();
    }

    /// <summary>
    /// Everything the account holds, as the archive the server streams. Returned whole rather than saved here, because where the file goes is the caller's decision; that also keeps this client free of file-system assumptions.
    /// </summary>
    public async Task<byte[]> DownloadMyDataAsync(string password, CancellationToken ct = default)
    {
        // ResponseContentRead with no transfer flag, so the whole export is buffered under the
        // 20-second ceiling, refresh and retry included.
        using var resp = await SendAuthed(() => new HttpRequestMessage(HttpMethod.Post, "/api/account/export")
        {
            Content = JsonContent.Create(new PasswordConfirmRequest(password))
        }, HttpCompletionOption.ResponseContentRead, ct);
        await EnsureOk(resp, ct);
        // The archive is held whole in memory, since the return type is a byte array.
        var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
        // Refusing to hand over something that isn't an archive beats saving a text file and calling it one.
        if (bytes.Length < 4 || bytes[0] != 0x50 || bytes[1] != 0x4B) throw new ApiException("The server's reply wasn't a zip file. Try again.");  // "PK", the zip signature
        return bytes;
    }

    /// <summary>Adopts a token pair a mutation returned, in memory and wherever the session is remembered, so the next request this client makes is authorised by something the server will accept.</summary>
    private void Adopt(AccessTokenResponse tokens)
    {
        // Email is left unchanged, so Persist saves the new refresh token against the current
        // address. No SessionChanged is raised here; the session's identity has not changed.
        _token = tokens;
        Persist();
    }

    /// <summary>
    /// GetAuthed throws ApiException when signed out, on any failure status and on an empty body.
    /// </summary>
    public Task<ProfileDto> GetProfileAsync(CancellationToken ct = default) => GetAuthed<ProfileDto>("/api/me/profile", ct);
    public Task<List<EntitlementDto>> GetLibraryAsync(CancellationToken ct = default) => GetAuthed<List<EntitlementDto>>("/api/library", ct);

    /// <summary>The catalog, optionally narrowed by a search. Sent without a session, so signing in is never required to browse.</summary>
    public async Task<List<GameSummaryDto>> GetGamesAsync(string? search = null, CancellationToken ct = default)
    {
        // A null or whitespace search means the full catalog. Otherwise it is escaped, so "a&b" is
        // sent as a%26b and cannot add a query parameter of its own.
        var url = string.IsNullOrWhiteSpace(search) ? "/api/catalog/games" : "/api/catalog/games?search=" + Uri.EscapeDataString(search);
        using var resp = await Send(t => _http.GetAsync(url, t), ct);
        await EnsureOk(resp, ct);
        // A null body becomes an empty list here, where the authenticated reads throw instead.
        return await resp.Content.ReadFromJsonAsync<List<GameSummaryDto>>(ct) ?? [];
    }

    /// <summary>
    /// POST with no body; the reply is the entitlement the claim produced.
    /// </summary>
    public Task<EntitlementDto> ClaimGameAsync(Guid gameId, CancellationToken ct = default)
        => PostAuthed<EntitlementDto>(ApiRoutes.ClaimGame(gameId), null, ct);

    /// <summary>Starts a store checkout and returns the order. The caller opens <see cref="OrderDto.CheckoutUrl"/> and then polls <see cref="GetOrderAsync"/> until it settles.</summary>
    public Task<OrderDto> StartCheckoutAsync(Guid gameId, CancellationToken ct = default)
        => PostAuthed<OrderDto>(CommerceRoutes.Checkout(gameId), null, ct);

    /// <summary>
    /// Authenticated read of one order, the call StartCheckoutAsync's callers repeat until the
    /// order settles.
    /// </summary>
    public Task<OrderDto> GetOrderAsync(Guid orderId, CancellationToken ct = default)
        => GetAuthed<OrderDto>(CommerceRoutes.Order(orderId), ct);

    /// <summary>
    /// Every order of the signed-in player, through the same refresh-and-retry path as other
    /// authenticated reads.
    /// </summary>
    public Task<List<OrderDto>> GetOrdersAsync(CancellationToken ct = default)
        => GetAuthed<List<OrderDto>>("/api/store/orders", ct);

    /// <summary>Whether <paramref name="url"/> is safe to open in the system browser: an absolute https URL without user info, or plain http only when it points at the server this client talks to. A hosted-checkout URL is a server response like any other and must not be trusted blindly.</summary>
    public bool IsSafeCheckoutUrl(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u)
           && string.IsNullOrEmpty(u.UserInfo)
           && (u.Scheme == Uri.UriSchemeHttps
               || (u.Scheme == Uri.UriSchemeHttp && Uri.Compare(u, BaseAddress, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0));

    /// <summary>
    /// Fetches the current build's manifest and checks its signature. The manifest is treated as untrusted until this passes: every per-file URL is used only after it.
    /// The key is pinned the first time the server is seen (trust on first use). A manifest signed by any other key blocks installs with an explanation rather than a prompt.
    /// </summary>
    public async Task<InstallManifestDto> GetInstallManifestAsync(Guid gameId, CancellationToken ct = default)
    {
        // Fetched with the session; any failure throws here, before any signature work.
        var manifest = await GetAuthed<InstallManifestDto>(ApiRoutes.InstallManifest(gameId), ct);
        // Signature and KeyId must both be present; an unsigned manifest is refused outright,
        // never installed on trust.
        if (manifest.Signature is null || manifest.KeyId is null)
            throw new ApiException("This build isn't signed by the server, so TaltaTia won't install it.");
        // Pins are keyed by the origin string, the same form RestoreSession and Persist compare.
        var server = BaseAddress.ToString();
        var pinned = _pins.Get(server);
        if (pinned is null)
        {
            // First contact only: the key is fetched without a session and pinned only if
            // ManifestSigning.IsConsistent accepts it. While a pin exists it is never fetched
            // again.
            var document = await GetSigningKeyAsync(ct);
            if (!ManifestSigning.IsConsistent(document)) throw new ApiException("The server sent an invalid signing key.");
            _pins.Set(server, document);
            pinned = document;
        }
        // The KeyId check comes before Verify, so a rotated key gets its own message; only the
        // pinned key is ever used to verify.
        if (manifest.KeyId != pinned.KeyId)
            throw new ApiException("This server's signing key has changed since TaltaTia first connected to it, so installs are blocked. If the server's owner replaced the key on purpose, remove the server from trusted-keys.json in the launcher's data folder.");
        // Verify checks the manifest against the pinned key, so the per-file URLs inside it are
        // used only after this passes.
        if (!ManifestSigning.Verify(manifest, pinned))
            throw new ApiException("This build's file list failed its signature check, so TaltaTia won't install it.");
        return manifest;
    }

    /// <summary>
    /// The server's signing key. The install path uses <see cref="GetInstallManifestAsync"/>, which checks a manifest against a key it pinned itself rather than against whatever this returned.
    /// </summary>
    public async Task<SigningKeyDto> GetSigningKeyAsync(CancellationToken ct = default)
    {
        // Unauthenticated and under the ceiling; a null body throws instead of returning.
        using var resp = await Send(t => _http.GetAsync("/api/distribution/signing-key", t), ct);
        await EnsureOk(resp, ct);
        return await resp.Content.ReadFromJsonAsync<SigningKeyDto>(ct) ?? throw new ApiException("Empty reply from the server.");
    }

    /// <summary>Fetches one file, resuming at <paramref name="offset"/> when non-zero, and reports where the stream actually begins. A server that ignores the Range header answers 200 and resends the whole file; the caller rewinds on that rather than appending duplicates.</summary>
    public async Task<BuildFileDownload> OpenFileAsync(Guid gameId, Guid buildId, string sha256, long offset, CancellationToken ct)
    {
        // SendAuthed calls this factory again if it retries after a refresh, so each fresh request
        // gets its own Range header.
        var resp = await SendAuthed(() =>
        {
            var req = new HttpRequestMessage(HttpMethod.Get, ApiRoutes.BuildFile(gameId, buildId, sha256));
            // An offset of 0 sends no Range header, asking for the whole file.
            if (offset > 0) req.Headers.Range = new RangeHeaderValue(offset, null);
            return req;
        }, HttpCompletionOption.ResponseHeadersRead, ct);
        // On success the response is not disposed here: it goes into the returned
        // BuildFileDownload with its stream.
        try
        {
            await EnsureOk(resp, ct);
            // On a 206 the start comes from Content-Range, so "bytes 1000-4999/5000" gives 1000. A
            // 200 means the full file from 0, and a 206 with no Content-Range header also reads as
            // 0.
            var start = resp.StatusCode == HttpStatusCode.PartialContent ? resp.Content.Headers.ContentRange?.From ?? 0 : 0;
            return new BuildFileDownload(await resp.Content.ReadAsStreamAsync(ct), start, resp);
        }
        catch
        {
            // Disposed only on failure, since on success the response outlives this method.
            resp.Dispose();
            throw;
        }
    }

    /// <summary>The current release and the file manifest the launcher updates itself from, or null when nothing is published for that channel and platform.</summary>
    public async Task<LauncherReleaseDto?> GetLatestLauncherReleaseAsync(string channel, string platform, CancellationToken ct = default)
    {
        // No session and the ordinary ceiling: publishing information is read the same way whether
        // signed in or not.
        using var resp = await Send(t => _http.GetAsync(LauncherRoutes.Latest(channel, platform), t), ct);
        // Both 204 and 404 mean nothing is published and return null before EnsureOk, which would
        // turn 404 into an error, and before a JSON read of a 204's empty body.
        if (resp.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotFound) return null;
        await EnsureOk(resp, ct);
        // Unlike GetAuthed, a JSON null body returns null here, which the nullable return carries.
        return await resp.Content.ReadFromJsonAsync<LauncherReleaseDto>(ct);
    }

    /// <summary>
    /// Streams one launcher file, resuming at <paramref name="offset"/> on the same terms as <see cref="OpenFileAsync"/>. Sent without a session and without the per-request ceiling.
    /// </summary>
    public async Task<BuildFileDownload> OpenLauncherFileAsync(Guid releaseId, string sha256, long offset, CancellationToken ct)
    {
        // unlimited: true lets the wait for headers run without the 20-second ceiling; only the
        // caller's token can stop it.
        var resp = await Send(t =>
        {
            // The request is built inside the lambda and never stamped, so no Authorization header
            // goes with a launcher file.
            var req = new HttpRequestMessage(HttpMethod.Get, LauncherRoutes.File(releaseId, sha256));
            if (offset > 0) req.Headers.Range = new RangeHeaderValue(offset, null);
            return _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, t);
        }, ct, unlimited: true);
        try
        {
            await EnsureOk(resp, ct);
            // Same rule as OpenFileAsync: a 206 starts at its Content-Range From, a 200 at 0.
            var start = resp.StatusCode == HttpStatusCode.PartialContent ? resp.Content.Headers.ContentRange?.From ?? 0 : 0;
            return new BuildFileDownload(await resp.Content.ReadAsStreamAsync(ct), start, resp);
        }
        catch
        {
            // Disposed only when the status check or stream open fails; on success the download
            // owns it.
            resp.Dispose();
            throw;
        }
    }

    /// <summary>The caller's studio, or null when they have not registered one. A 404 here is "no studio yet", not a failure, so it does not go through <see cref="EnsureOk"/>.</summary>
    public async Task<DeveloperDto?> GetDeveloperAsync(CancellationToken ct = default)
    {
        // Still goes through SendAuthed, so refresh and retry apply, but 404 is read before
        // EnsureOk could turn it into an error.
        using var resp = await SendAuthed(() => new HttpRequestMessage(HttpMethod.Get, "/api/developers/me"), HttpCompletionOption.ResponseContentRead, ct);
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        await EnsureOk(resp, ct);
        return await resp.Content.ReadFromJsonAsync<DeveloperDto>(ct);
    }

    public async Task<DeveloperDto> RegisterDeveloperAsync(string studioName, string? website, CancellationToken ct = default)
    {
        // POST through the ordinary authenticated path; the reply is the new studio.
        var dev = await PostAuthed<DeveloperDto>("/api/developers/register", new RegisterDeveloperRequest(studioName, website), ct);
        // This caller's access token predates the registration. Exchange the refresh token now so the next developer request carries the new state.
        await TryRefreshAsync(ct);
        // Returned even if the refresh above answered false, since the registration itself already
        // succeeded.
        return dev;
    }

    /// <summary>
    /// The signed-in studio's games, read through GetAuthed.
    /// </summary>
    public Task<List<DeveloperGameDto>> GetMyGamesAsync(CancellationToken ct = default)
        => GetAuthed<List<DeveloperGameDto>>("/api/developer/games", ct);

    /// <summary>
    /// The catalog route here takes a POST with the session, unlike GetGamesAsync's unauthenticated
    /// GET.
    /// </summary>
    public Task<GameDetailDto> CreateGameAsync(CreateGameRequest req, CancellationToken ct = default)
        => PostAuthed<GameDetailDto>("/api/catalog/games", req, ct);

    /// <summary>
    /// POST with no body; the reply is the game as it stands after publishing.
    /// </summary>
    public Task<GameDetailDto> PublishGameAsync(Guid gameId, CancellationToken ct = default)
        => PostAuthed<GameDetailDto>(ApiRoutes.PublishGame(gameId), null, ct);

    // ----- Hit list. What the player has said they will play. Every method here is sent over the caller's ordinary access token.

    public Task<List<HitListItemDto>> GetHitListAsync(CancellationToken ct = default)
        => GetAuthed<List<HitListItemDto>>("/api/me/hit-list", ct);

    /// <summary>
    /// Adds the game to the signed-in player's hit list.
    /// </summary>
    public Task AddToHitListAsync(Guid gameId, CancellationToken ct = default)
        => NoContent(HttpMethod.Put, ApiRoutes.HitListGame(gameId), null, ct);

    /// <summary>
    /// DELETE on the same route AddToHitListAsync PUTs, so adding and removing address a game the
    /// same way.
    /// </summary>
    public Task RemoveFromHitListAsync(Guid gameId, CancellationToken ct = default)
        => NoContent(HttpMethod.Delete, ApiRoutes.HitListGame(gameId), null, ct);

    /// <summary>
    /// The same route CreateBuildAsync POSTs to, read here with a GET.
    /// </summary>
    public Task<List<StudioBuildDto>> GetBuildsAsync(Guid gameId, CancellationToken ct = default)
        => GetAuthed<List<StudioBuildDto>>(ApiRoutes.DeveloperGameBuilds(gameId), ct);

    /// <summary>Sets which build players receive on the next install or update, and returns the game's builds as they now stand.</summary>
    public async Task<List<StudioBuildDto>> SetLiveBuildAsync(Guid gameId, Guid buildId, CancellationToken ct = default)
    {
        // PUT with the chosen build id as JSON; the reply is the game's full build list, not just
        // the changed build.
        using var resp = await SendAuthed(() => new HttpRequestMessage(HttpMethod.Put, ApiRoutes.DeveloperGameLiveBuild(gameId))
        {
            Content = JsonContent.Create(new SetLiveBuildRequest(buildId))
        }, HttpCompletionOption.ResponseContentRead, ct);
        await EnsureOk(resp, ct);
        // An empty body throws rather than returning an empty list, unlike GetGamesAsync.
        return await resp.Content.ReadFromJsonAsync<List<StudioBuildDto>>(ct) ?? throw new ApiException("Empty reply from the server.");
    }

    // ----- Store page and pricing.

    /// <summary>Whatever the server says is publicly visible for this slug. A failure comes back as an ApiException.</summary>
    public async Task<GameDetailDto> GetGameAsync(string slug, CancellationToken ct = default)
    {
        // The slug is escaped into one path segment, so a slash in it cannot reach another route.
        // Sent without a session.
        using var resp = await Send(t => _http.GetAsync("/api/catalog/games/" + Uri.EscapeDataString(slug), t), ct);
        await EnsureOk(resp, ct);
        return await resp.Content.ReadFromJsonAsync<GameDetailDto>(ct) ?? throw new ApiException("Empty reply from the server.");
    }

    /// <summary>
    /// The studio-side view of a game, through the session, in contrast with GetGameAsync's public
    /// read by slug.
    /// </summary>
    public Task<GameDetailDto> GetDeveloperGameAsync(Guid gameId, CancellationToken ct = default)
        => GetAuthed<GameDetailDto>(ApiRoutes.DeveloperGame(gameId), ct);

    /// <summary>Sends <paramref name="req"/> as the store page update and returns the game as it now stands.</summary>
    public async Task<GameDetailDto> UpdateStorePageAsync(Guid gameId, UpdateStorePageRequest req, CancellationToken ct = default)
    {
        // PUT with req as the JSON body; the reply is the whole game after the update.
        using var resp = await SendAuthed(() => new HttpRequestMessage(HttpMethod.Put, ApiRoutes.DeveloperGamePage(gameId))
        {
            Content = JsonContent.Create(req)
        }, HttpCompletionOption.ResponseContentRead, ct);
        await EnsureOk(resp, ct);
        // An empty body throws ApiException, so the caller never gets a null game.
        return await resp.Content.ReadFromJsonAsync<GameDetailDto>(ct) ?? throw new ApiException("Empty reply from the server.");
    }

    /// <summary>Sets the game's price and returns the game as it now stands.</summary>
    public async Task<GameDetailDto> UpdatePriceAsync(Guid gameId, UpdatePriceRequest req, CancellationToken ct = default)
    {
        // Price has its own route from CommerceRoutes but the same PUT-and-read-back shape as the
        // store page.
        using var resp = await SendAuthed(() => new HttpRequestMessage(HttpMethod.Put, CommerceRoutes.DeveloperGamePrice(gameId))
        {
            Content = JsonContent.Create(req)
        }, HttpCompletionOption.ResponseContentRead, ct);
        await EnsureOk(resp, ct);
        return await resp.Content.ReadFromJsonAsync<GameDetailDto>(ct) ?? throw new ApiException("Empty reply from the server.");
    }

    /// <summary>
    /// Attaches <paramref name="filePath"/> to the game, streamed with no whole-file buffer. <paramref name="kind"/> must say what the file is, and the file's bytes must agree with it. <paramref name="sent"/> receives the byte offset uploaded through, so a caller can drive a progress bar.
    /// </summary>
    public async Task<GameMediaDto> UploadMediaAsync(Guid gameId, string kind, string caption, string filePath,
        Action<long>? sent = null, CancellationToken ct = default)
    {
        // Read once: this Length is both the size checked below and the Content-Length sent later,
        // so the file must keep that length until the upload ends.
        var info = new FileInfo(filePath);
        // Checked before opening, so a wrong path fails with a plain message instead of an
        // IOException from File.OpenRead.
        if (!info.Exists) throw new ApiException($"{filePath} doesn't exist.");
        // Checked before sending, because sending a gigabyte to learn the server refuses it is what this check exists to prevent.
        if (info.Length > MediaRules.MaxSizeFor(kind)) throw new ApiException(MediaRules.KindIsVideo(kind) ? "Videos can be at most 1 GB." : "Images can be at most 15 MB.");

        // Sniffed, then hashed: the key is a SHA-256 of the content.
        string sha;
        // Closed before uploading; FileUploadContent opens the file again to stream it.
        await using (var file = File.OpenRead(filePath))
        {
            // Sixteen bytes are what MediaRules.Sniff gets to look at.
            var head = new byte[MediaRules.SniffLength];
            // With throwOnEndOfStream false a file shorter than 16 bytes is not an error; read
            // holds the count actually read, and only that much is sniffed.
            var read = await file.ReadAtLeastAsync(head, head.Length, throwOnEndOfStream: false, cancellationToken: ct);
            // A null type means the bytes match no known format, which is refused the same way as
            // a mismatched kind.
            var type = MediaRules.Sniff(head.AsSpan(0, read));
            // What the form calls the kind is checked against what the bytes are, so a PNG saved as .mp4 is refused here.
            if (type is null || type.IsVideo != MediaRules.KindIsVideo(kind))
                throw new ApiException(MediaRules.KindIsVideo(kind) ? "Choose an MP4 or WebM video." : "Choose a PNG, JPEG or WebP image.");
            // Rewound after the sniff so the hash covers the whole file, not bytes 16 onward.
            file.Position = 0;
            // Lowercase hex of the digest, 64 characters, which goes into the upload route as the
            // content key.
            sha = Convert.ToHexStringLower(await SHA256.HashDataAsync(file, ct));
        }

        // The caption is escaped, so spaces or an & in it stay one query value.
        var route = $"{ApiRoutes.DeveloperGameMediaUpload(gameId, sha)}?kind={kind}&caption={Uri.EscapeDataString(caption)}";
        // transfer: true drops the 20-second ceiling for a long upload. The factory builds new
        // content each time, so a retry after a refresh streams the file again from the start.
        using var resp = await SendAuthed(() => new HttpRequestMessage(HttpMethod.Put, route)
        {
            Content = new FileUploadContent(filePath, 0, info.Length, sent)
        }, HttpCompletionOption.ResponseContentRead, ct, transfer: true);
        // A refusal surfaces the server's message through EnsureOk after the body has been sent.
        await EnsureOk(resp, ct);
        return await resp.Content.ReadFromJsonAsync<GameMediaDto>(ct) ?? throw new ApiException("Empty reply from the server.");
    }

    /// <summary>
    /// Plain authenticated DELETE; a success carries no body to read.
    /// </summary>
    public async Task DeleteMediaAsync(Guid gameId, Guid mediaId, CancellationToken ct = default)
    {
        using var resp = await SendAuthed(() => new HttpRequestMessage(HttpMethod.Delete, ApiRoutes.DeveloperGameMedia(gameId, mediaId)),
            HttpCompletionOption.ResponseContentRead, ct);
        await EnsureOk(resp, ct);
    }

    /// <summary>Replaces the store order wholesale; the reply is that same order, so the caller's list is never out of step with what the server now holds.</summary>
    public Task<List<GameMediaDto>> ReorderMediaAsync(Guid gameId, List<Guid> mediaIds, CancellationToken ct = default)
        => PostAuthed<List<GameMediaDto>>(ApiRoutes.DeveloperGameMediaOrder(gameId), new ReorderMediaRequest(mediaIds), ct);

    /// <summary>
    /// The caller keeps the response: <c>Content-Type</c> is the MIME type to hand to an image control or a media player, and the stream is the file.
    /// <para><paramref name="preview"/> selects the route: developer-scoped previews are authenticated, public file URLs are fetched without a session.</para>
    /// </summary>
    public async Task<HttpResponseMessage> OpenMediaAsync(Guid gameId, Guid mediaId, bool preview, CancellationToken ct = default)
    {
        // Preview goes through SendAuthed with transfer set, public files through Send with
        // unlimited; both read headers only, so the body is still unread when this returns.
        var resp = preview
            ? await SendAuthed(() => new HttpRequestMessage(HttpMethod.Get, ApiRoutes.DeveloperGameMedia(gameId, mediaId)),
                HttpCompletionOption.ResponseHeadersRead, ct, transfer: true)
            : await Send(t => _http.GetAsync(ApiRoutes.GameMediaFile(gameId, mediaId), HttpCompletionOption.ResponseHeadersRead, t), ct, unlimited: true);
        // The response is disposed only when the status check throws; on success the caller owns
        // it.
        try { await EnsureOk(resp, ct); } catch { resp.Dispose(); throw; }
        return resp;
    }

    /// <summary>
    /// Streams a byte range of a file as the request body and reports progress. The file is opened
    /// on each serialisation, so a resend starts again from _offset.
    /// </summary>
    private sealed class FileUploadContent : HttpContent
    {
        /// <summary>
        /// Reopened by path on every serialisation, never held open between sends.
        /// </summary>
        private readonly string _path;
        /// <summary>
        /// Where in the file the body starts; progress reports absolute positions, _offset plus
        /// bytes sent.
        /// </summary>
        private readonly long _offset;
        /// <summary>
        /// The exact number of bytes to send, also reported as the body's length.
        /// </summary>
        private readonly long _length;
        /// <summary>
        /// Optional: a null callback means no progress reports.
        /// </summary>
        private readonly Action<long>? _progress;

        public FileUploadContent(string path, long offset, long length, Action<long>? progress)
        {
            _path = path;
            _offset = offset;
            _length = length;
            _progress = progress;
            // The content type is fixed for every kind; the server learns the kind from the query
            // string.
            Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct)
        {
            // FileShare.Read lets other readers open the file meanwhile but not writers; the 64
            // KiB file buffer matches the copy buffer below.
            await using var file = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
            // Seeks to the range start; UploadMediaAsync always passes 0.
            file.Position = _offset;
            var buffer = new byte[64 * 1024];
            long sent = 0;
            // Loops until exactly _length bytes are written. Each read is capped at what is left,
            // so 100 KiB left reads 64 KiB and then 36 KiB.
            while (sent < _length)
            {
                var read = await file.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, _length - sent)), ct);
                // A zero read before _length is reached means the file shrank after its length was
                // taken, so the upload stops instead of sending a short body.
                if (read == 0) throw new IOException($"{_path} changed while uploading.");
                await stream.WriteAsync(buffer.AsMemory(0, read), ct);
                sent += read;
                // The absolute position: with offset 0, two full reads report 131072.
                _progress?.Invoke(_offset + sent);
            }
        }

        /// <summary>
        /// The overload without a token forwards CancellationToken.None, so cancellation reaches
        /// the copy only through the other overload.
        /// </summary>
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) => SerializeToStreamAsync(stream, context, CancellationToken.None);
        /// <summary>
        /// The length is always known, so HttpClient can send a Content-Length header instead of
        /// chunking.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = _length; return true; }
    }

    /// <summary>Creates a build for the game and returns it. Follow on with the file uploads, <see cref="GetBuildsAsync(Guid, CancellationToken)"/> while it is being checked, then <see cref="PublishBuildAsync"/>.</summary>
    public Task<BuildDto> CreateBuildAsync(Guid gameId, CreateBuildRequest req, CancellationToken ct = default)
        => PostAuthed<BuildDto>(ApiRoutes.DeveloperGameBuilds(gameId), req, ct);

    /// <summary>
    /// Sends one file of a build, resumably: asks the server how much it holds, then sends the rest in slices of <see cref="BuildRules.UploadChunkSize"/>. <paramref name="onServerBytes"/> receives how many bytes of this file the server holds.
    /// </summary>
    public async Task UploadBlobAsync(Guid buildId, string sha256, string filePath, Action<long>? onServerBytes = null, CancellationToken ct = default)
    {
        var route = ApiRoutes.DeveloperBuildUpload(buildId, sha256);
        var status = await GetAuthed<UploadStatusDto>(route, ct);
        onServerBytes?.Invoke(status.Received);
        while (!status.Complete)
        {
            var from = status.Received;
            var length = Math.Min(BuildRules.UploadChunkSize, status.Size - from);
            using var resp = await SendAuthed(() =>
            {
                var content = new FileUploadContent(filePath, from, length, null);
                content.Headers.ContentRange = length > 0
                    ? new ContentRangeHeaderValue(from, from + length - 1, status.Size)
                    : new ContentRangeHeaderValue(status.Size);
                return new HttpRequestMessage(HttpMethod.Put, route) { Content = content };
            }, HttpCompletionOption.ResponseContentRead, ct, transfer: true);
            await EnsureOk(resp, ct);
            status = await resp.Content.ReadFromJsonAsync<UploadStatusDto>(ct) ?? throw new ApiException("Empty reply from the server.");
            onServerBytes?.Invoke(status.Received);
            // A server that takes nothing and is not done would loop for ever.
            if (!status.Complete && status.Received <= from) throw new ApiException("The server did not accept the upload.");
        }
    }

    /// <summary>
    /// Publishing is a POST by build id alone, with no game id in the route.
    /// </summary>
    public Task<BuildDto> PublishBuildAsync(Guid buildId, CancellationToken ct = default)
        => PostAuthed<BuildDto>(ApiRoutes.PublishBuild(buildId), null, ct);

    /// <summary>
    /// Returns null instead of throwing when the body is not the expected JSON or its content type
    /// is not supported.
    /// </summary>
    private static async Task<T?> TryRead<T>(HttpResponseMessage resp, CancellationToken ct) where T : class
    {
        try { return await resp.Content.ReadFromJsonAsync<T>(ct); } catch (Exception ex) when (ex is JsonException or NotSupportedException) { return null; }
    }

    // ----- Profile editing.

    public Task<ProfileDto> UpdateProfileAsync(UpdateProfileRequest req, CancellationToken ct = default)
        => Json<ProfileDto>(HttpMethod.Put, "/api/me/profile", req, ct);

    // ----- Social: friends, DMs, presence. Requests with any method go through Json<T> or NoContent; plain GETs and POSTs through GetAuthed/PostAuthed.

    public Task<SocialMeDto> GetSocialMeAsync(CancellationToken ct = default)
        => GetAuthed<SocialMeDto>("/api/social/me", ct);

    /// <summary>Updates the caller's visibility preference. The full resulting state comes back, so the caller never has to follow up with a GET.</summary>
    public Task<SocialMeDto> SetAppearOfflineAsync(bool appearOffline, CancellationToken ct = default)
        => Json<SocialMeDto>(HttpMethod.Put, "/api/social/me", new UpdateSocialSettingsRequest(appearOffline), ct);

    /// <summary>
    /// POST with no body; the reply is the caller's whole social state, including the new friend
    /// code.
    /// </summary>
    public Task<SocialMeDto> NewFriendCodeAsync(CancellationToken ct = default)
        => PostAuthed<SocialMeDto>("/api/social/me/friend-code", null, ct);

    /// <summary>
    /// Authenticated read of the friend state as FriendsDto.
    /// </summary>
    public Task<FriendsDto> GetFriendsAsync(CancellationToken ct = default)
        => GetAuthed<FriendsDto>("/api/social/friends", ct);

    /// <summary>Dismisses a received game invite.</summary>
    public Task DeclineGameInviteAsync(Guid inviteId, CancellationToken ct = default)
        => NoContent(HttpMethod.Delete, SocialRoutes.GameInvite(inviteId), null, ct);

    /// <summary>
    /// The friend code is sent in the body; the reply says what the request produced.
    /// </summary>
    public Task<FriendRequestResult> SendFriendRequestAsync(string code, CancellationToken ct = default)
        => PostAuthed<FriendRequestResult>("/api/social/friend-requests", new SendFriendRequest(code), ct);

    /// <summary>
    /// POST with no body to accept request id.
    /// </summary>
    public Task AcceptFriendRequestAsync(Guid id, CancellationToken ct = default)
        => NoContent(HttpMethod.Post, SocialRoutes.Accept(id), null, ct);

    /// <summary>
    /// DELETE on the request's route; the same call is used whichever side the request belongs to.
    /// </summary>
    public Task DeleteFriendRequestAsync(Guid id, CancellationToken ct = default)
        => NoContent(HttpMethod.Delete, SocialRoutes.Request(id), null, ct);

    public Task RemoveFriendAsync(Guid userId, CancellationToken ct = default)
        => NoContent(HttpMethod.Delete, SocialRoutes.Friend(userId), null, ct);

    /// <summary>
    /// Blocking is a PUT and UnblockAsync a DELETE on the same SocialRoutes.Block route.
    /// </summary>
    public Task BlockAsync(Guid userId, CancellationToken ct = default)
        => NoContent(HttpMethod.Put, SocialRoutes.Block(userId), null, ct);

    public Task UnblockAsync(Guid userId, CancellationToken ct = default)
        => NoContent(HttpMethod.Delete, SocialRoutes.Block(userId), null, ct);

    /// <summary>
    /// The current block list, read through GetAuthed.
    /// </summary>
    public Task<List<BlockedPlayerDto>> GetBlockedAsync(CancellationToken ct = default)
        => GetAuthed<List<BlockedPlayerDto>>("/api/social/blocks", ct);

    /// <summary>
    /// state and the optional gameId go in one JSON body; a null gameId is still sent as part of
    /// it.
    /// </summary>
    public Task SetPresenceAsync(string state, Guid? gameId, CancellationToken ct = default)
        => NoContent(HttpMethod.Put, "/api/social/presence", new PresenceRequest(state, gameId), ct);

    /// <summary>
    /// after is handed to SocialRoutes.Messages; SendMessageAsync builds the same route with null.
    /// </summary>
    public Task<List<ChatMessageDto>> GetMessagesAsync(Guid friendId, long? after, CancellationToken ct = default)
        => GetAuthed<List<ChatMessageDto>>(SocialRoutes.Messages(friendId, after), ct);

    public Task<ChatMessageDto> SendMessageAsync(Guid friendId, string text, CancellationToken ct = default)
        => PostAuthed<ChatMessageDto>(SocialRoutes.Messages(friendId, null), new SendMessageRequest(text), ct);

    /// <summary>
    /// upTo goes in the body as MarkReadRequest, not in the route.
    /// </summary>
    public Task MarkReadAsync(Guid friendId, long upTo, CancellationToken ct = default)
        => NoContent(HttpMethod.Post, SocialRoutes.Read(friendId), new MarkReadRequest(upTo), ct);

    // ----- Community: hubs, threads, posts, moderation. The same Json<T>/PostAuthed/GetAuthed shapes social uses, since these are ordinary JSON bodies too.

    public Task<List<HubSummaryDto>> GetHubsAsync(string? search, CancellationToken ct = default)
        => GetAuthed<List<HubSummaryDto>>(CommunityRoutes.Hubs(search), ct);

    /// <summary>
    /// A hub is addressed by the game's id.
    /// </summary>
    public Task<HubDto> GetHubAsync(Guid gameId, CancellationToken ct = default)
        => GetAuthed<HubDto>(CommunityRoutes.Hub(gameId), ct);

    /// <summary>
    /// page defaults to 1 and is handed to CommunityRoutes.Thread.
    /// </summary>
    public Task<ThreadDto> GetThreadAsync(Guid threadId, int page = 1, CancellationToken ct = default)
        => GetAuthed<ThreadDto>(CommunityRoutes.Thread(threadId, page), ct);

    /// <summary>
    /// The reply is the new thread as the server holds it.
    /// </summary>
    public Task<ThreadDto> NewThreadAsync(Guid gameId, string title, string body, CancellationToken ct = default)
        => PostAuthed<ThreadDto>(CommunityRoutes.HubThreads(gameId), new NewThreadRequest(title, body), ct);

    /// <summary>
    /// A reply is posted to the thread, and the answer is the whole ThreadDto.
    /// </summary>
    public Task<ThreadDto> ReplyAsync(Guid threadId, string body, CancellationToken ct = default)
        => PostAuthed<ThreadDto>(CommunityRoutes.ThreadPosts(threadId), new NewPostRequest(body), ct);

    /// <summary>
    /// title defaults to null and is sent in the body alongside the new text.
    /// </summary>
    public Task EditPostAsync(Guid postId, string body, string? title = null, CancellationToken ct = default)
        => NoContent(HttpMethod.Put, CommunityRoutes.Post(postId), new EditPostRequest(body, title), ct);

    /// <summary>
    /// DELETE on the post's route, answered with no body.
    /// </summary>
    public Task DeletePostAsync(Guid postId, CancellationToken ct = default)
        => NoContent(HttpMethod.Delete, CommunityRoutes.Post(postId), null, ct);

    /// <summary>
    /// The reason travels in the body; success carries nothing back.
    /// </summary>
    public Task ReportPostAsync(Guid postId, string reason, CancellationToken ct = default)
        => NoContent(HttpMethod.Post, CommunityRoutes.PostReport(postId), new ReportRequest(reason), ct);

    /// <summary>
    /// action and reason go to the server unchanged as a ModerateRequest.
    /// </summary>
    public Task ModerateThreadAsync(Guid threadId, string action, string? reason = null, CancellationToken ct = default)
        => NoContent(HttpMethod.Post, CommunityRoutes.ThreadModerate(threadId), new ModerateRequest(action, reason), ct);

    /// <summary>
    /// The post counterpart of ModerateThreadAsync, with the same request body.
    /// </summary>
    public Task ModeratePostAsync(Guid postId, string action, string? reason = null, CancellationToken ct = default)
        => NoContent(HttpMethod.Post, CommunityRoutes.PostModerate(postId), new ModerateRequest(action, reason), ct);

    /// <summary>
    /// Reports are read per hub, addressed by game id.
    /// </summary>
    public Task<List<ReportDto>> GetReportsAsync(Guid gameId, CancellationToken ct = default)
        => GetAuthed<List<ReportDto>>(CommunityRoutes.HubReports(gameId), ct);

    /// <summary>
    /// Dismissal is a moderation request with action "dismiss" and no reason, sent to the report's
    /// resolve route.
    /// </summary>
    public Task DismissReportAsync(Guid reportId, CancellationToken ct = default)
        => NoContent(HttpMethod.Post, CommunityRoutes.Resolve(reportId), new ModerateRequest("dismiss", null), ct);

    /// <summary>
    /// GET on the route BanAsync POSTs to.
    /// </summary>
    public Task<List<BanDto>> GetBansAsync(Guid gameId, CancellationToken ct = default)
        => GetAuthed<List<BanDto>>(CommunityRoutes.HubBans(gameId), ct);

    /// <summary>
    /// The banned user's id and the reason go in the body; the route names only the hub.
    /// </summary>
    public Task BanAsync(Guid gameId, Guid userId, string reason, CancellationToken ct = default)
        => NoContent(HttpMethod.Post, CommunityRoutes.HubBans(gameId), new BanRequest(userId, reason), ct);

    /// <summary>
    /// Unbanning uses a per-user route instead of a body.
    /// </summary>
    public Task UnbanAsync(Guid gameId, Guid userId, CancellationToken ct = default)
        => NoContent(HttpMethod.Delete, CommunityRoutes.HubBan(gameId, userId), null, ct);

    /// <summary>Sends an arbitrary method + JSON body (or none) and deserializes the reply, with the same auth-refresh and error handling <see cref="PostAuthed{T}"/> has.</summary>
    private async Task<T> Json<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // The body is serialised by its runtime type, so every property of the actual object is
        // written; a null body sends no content at all.
        using var resp = await SendAuthed(() => new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body, body.GetType()) }, HttpCompletionOption.ResponseContentRead, ct);
        await EnsureOk(resp, ct);
        // An empty reply throws rather than returning default.
        return await resp.Content.ReadFromJsonAsync<T>(ct) ?? throw new ApiException("Empty reply from the server.");
    }

    /// <summary>
    /// A POST with no body; the server may answer 204 when it has no code to give.
    /// </summary>
    public async Task<LaunchCodeDto?> GetLaunchCodeAsync(Guid gameId, CancellationToken ct = default)
    {
        using var resp = await SendAuthed(() => new HttpRequestMessage(HttpMethod.Post, ApiRoutes.LaunchCode(gameId)),
            HttpCompletionOption.ResponseContentRead, ct);
        // 204 maps to null before EnsureOk and the JSON read.
        if (resp.StatusCode == HttpStatusCode.NoContent) return null;
        await EnsureOk(resp, ct);
        return await resp.Content.ReadFromJsonAsync<LaunchCodeDto>(ct);
    }

    /// <summary>
    /// on travels in a SetOnlineRequest body; the reply carries no content.
    /// </summary>
    public Task SetOnlineSignInAsync(Guid gameId, bool on, CancellationToken ct = default)
        => NoContent(HttpMethod.Put, ApiRoutes.DeveloperGameOnline(gameId), new SetOnlineRequest(on), ct);

    /// <summary>Like <see cref="Json{T}"/> but for endpoints that answer 204: sends the body when given one, then just confirms success rather than trying to deserialize nothing.</summary>
    private async Task NoContent(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // The same request as Json<T>, but the reply body is never read.
        using var resp = await SendAuthed(() => new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body, body.GetType()) }, HttpCompletionOption.ResponseContentRead, ct);
        await EnsureOk(resp, ct);
    }

    /// <summary>
    /// GET through SendAuthed; an empty reply throws.
    /// </summary>
    private async Task<T> GetAuthed<T>(string path, CancellationToken ct)
    {
        using var resp = await SendAuthed(() => new HttpRequestMessage(HttpMethod.Get, path), HttpCompletionOption.ResponseContentRead, ct);
        await EnsureOk(resp, ct);
        return await resp.Content.ReadFromJsonAsync<T>(ct) ?? throw new ApiException("Empty reply from the server.");
    }

    /// <summary>
    /// POST counterpart of GetAuthed; the body is optional, and a null body sends no content.
    /// </summary>
    private async Task<T> PostAuthed<T>(string path, object? body, CancellationToken ct)
    {
        using var resp = await SendAuthed(() => new HttpRequestMessage(HttpMethod.Post, path) { Content = body is null ? null : JsonContent.Create(body, body.GetType()) }, HttpCompletionOption.ResponseContentRead, ct);
        await EnsureOk(resp, ct);
        return await resp.Content.ReadFromJsonAsync<T>(ct) ?? throw new ApiException("Empty reply from the server.");
    }

    /// <summary>Sends an authenticated request, refreshing the access token once if there is none yet or the server refuses it, rebuilding the request since an <see cref="HttpRequestMessage"/> cannot be sent twice.</summary>
    private async Task<HttpResponseMessage> SendAuthed(Func<HttpRequestMessage> make, HttpCompletionOption completion, CancellationToken ct, bool transfer = false)
    {
        // Signed out: refused before any network use.
        if (_token is null) throw new ApiException("Sign in first.", HttpStatusCode.Unauthorized);
        // A restored session with no access token yet refreshes first; the && means
        // TryRefreshAsync runs only when the token is empty.
        if (_token.AccessToken.Length == 0 && !await TryRefreshAsync(ct))
            throw new ApiException("Your session has expired. Sign in again.", HttpStatusCode.Unauthorized);

        // Streamed responses and transfers go without the per-request ceiling.
        var unlimited = completion == HttpCompletionOption.ResponseHeadersRead || transfer;
        // Stamp reads _token at send time, so the request carries whatever token is current then.
        var resp = await Send(t => _http.SendAsync(Stamp(make()), completion, t), ct, unlimited: unlimited);

        // A retry happens at most once: a 401 on the retry falls through to the check below
        // instead of refreshing again.
        if (resp.StatusCode == HttpStatusCode.Unauthorized && await TryRefreshAsync(ct))
        {
            // The first response is disposed before the retry replaces it.
            resp.Dispose();
            // make() builds a new request, since the first one was already sent.
            resp = await Send(t => _http.SendAsync(Stamp(make()), completion, t), ct, unlimited: unlimited);
        }

        // A refused refresh cleared the session, so the 401 ends it.
        if (resp.StatusCode == HttpStatusCode.Unauthorized && _token is null)
        {
            // Disposed before throwing, because the caller never receives it.
            resp.Dispose();
            throw new ApiException("Your session has expired. Sign in again.", HttpStatusCode.Unauthorized);
        }
        // A 401 while a session still exists, for example one the retry also got, is returned for
        // EnsureOk to report.
        return resp;
    }

    /// <summary>
    /// Attaches the bearer token to a request just before it is sent.
    /// </summary>
    private HttpRequestMessage Stamp(HttpRequestMessage m)
    {
        // Read into a local once, so a concurrent sign-out cannot null it between the check and
        // the use.
        var token = _token;
        // An empty access token leaves the request with no Authorization header.
        if (token is { AccessToken.Length: > 0 }) m.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
        return m;
    }

    /// <summary>Exchanges the refresh token for a new token pair. One at a time: concurrent requests would otherwise each spend the same refresh token and the second would be rejected as already used, signing a working session out. A caller that finds the token already changed reuses that answer instead of refreshing again.</summary>
    private async Task<bool> TryRefreshAsync(CancellationToken ct)
    {
        // Snapshot taken before waiting: if another caller refreshed meanwhile, _token is a
        // different object afterwards.
        var before = _token;
        // Cancelling ct while waiting throws before the try, so the finally never releases a lock
        // this caller did not take.
        await _refreshLock.WaitAsync(ct);
        try
        {
            if (_token is null) return false;                       // Another caller (or SignOut) finished first and said no.
            // Two requests get a 401 together; the first refreshes and replaces _token, the second
            // wakes, sees a new non-empty token and returns true without spending the refresh
            // token again.
            if (!ReferenceEquals(_token, before) && _token.AccessToken.Length > 0) return true;

            // Sent through Send, so a network failure or timeout throws ApiException out of here
            // with the token still in place.
            using var resp = await Send(t => _http.PostAsJsonAsync("/api/auth/refresh", new RefreshRequest(_token.RefreshToken), t), ct);
            // Only an explicit refusal spends the session. Anything else (a server hiccup, a proxy error page, our own refresh timeout, a 408 or 429 asking to come back later) leaves the token in place so a retry can still use it.
            if ((int)resp.StatusCode is >= 400 and < 500 and not 408 and not 429)
            {
                // SignOut clears the store and raises SessionChanged, so one refused refresh ends
                // the session for every caller.
                SignOut();
                return false;
            }
            // A 5xx, 408 or 429 throws here and leaves _token unchanged for a later attempt.
            await EnsureOk(resp, ct);
            // A null body throws before _token changes.
            _token = await resp.Content.ReadFromJsonAsync<AccessTokenResponse>(ct) ?? throw new ApiException("The server sent no token.");
            // The new refresh token replaces the spent one in the store.
            Persist();
            return true;
        }
        finally
        {
            // Released on every path, including the early returns and exceptions above.
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Saves the current session to the store for RestoreSession.
    /// </summary>
    private void Persist()
    {
        // Skips quietly when signed out, when Email is unknown, or when there is no store.
        if (_token is null || Email is null || _store is null) return;
        // Only the refresh token is saved, with the email and the origin that RestoreSession
        // compares against.
        try { _store.Save(new StoredSession(Email, _token.RefreshToken, BaseAddress.ToString())); }
        // Remembering a session is a convenience: a read-only disk or a profile that cannot seal the token must not turn a successful sign-in into an error.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { }
    }

    /// <summary>Sends a request under a ceiling, and gives network and timeout failures a readable message. Cancellation that did not come from the caller's own token becomes a timeout, not bubbling up as a cancel, so the caller's token stays an honest statement of what the caller asked for.</summary>
    private async Task<HttpResponseMessage> Send(Func<CancellationToken, Task<HttpResponseMessage>> call, CancellationToken ct, bool unlimited = false)
    {
        // Linked, so either the caller's token or the ceiling cancels the call; disposed as Send
        // returns.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // With unlimited set no ceiling applies and only the caller's token can cancel.
        if (!unlimited) cts.CancelAfter(CallTimeout);
        try
        {
            return await call(cts.Token);
        }
        catch (HttpRequestException ex)
        {
            // The base address goes into the message and the original failure is kept as the inner
            // exception.
            throw new ApiException($"Can't reach TaltaTia services at {BaseAddress}.", null, ex);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // The filter lets a cancellation the caller asked for propagate as
            // OperationCanceledException; only a ceiling cancellation becomes this message.
            throw new ApiException("TaltaTia services took too long to answer.", null, ex);
        }
    }

    /// <summary>The <c>detail</c> of an RFC 7807 body, or null when there is none. Used to read why a sign-in answered 401: RequiresTwoFactor or LockedOut.</summary>
    private static async Task<string?> ProblemDetail(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            // The body is read as a string; a body that is not JSON, such as an HTML error page,
            // is caught below and yields null.
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            // A missing detail property also yields null.
            return doc.RootElement.TryGetProperty("detail", out var detail) ? detail.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Throws ApiException for any non-2xx status; success returns without reading the body.
    /// </summary>
    private static async Task EnsureOk(HttpResponseMessage resp, CancellationToken ct)
    {
        // Success leaves the body unread, so callers can still deserialise it.
        if (resp.IsSuccessStatusCode) return;
        // The fallback, such as "Request failed (503).", when the body is empty or not JSON or
        // names no message.
        var detail = $"Request failed ({(int)resp.StatusCode}).";
        try
        {
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            // The order of preference is validation errors first, then detail, then title.
            if (doc.RootElement.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Object)
            {
                // Validation errors are flattened into one line:
                // {"errors":{"Email":["Taken."],"Password":["Too short."]}} becomes "Taken. Too
                // short."
                detail = string.Join(" ", errors.EnumerateObject().SelectMany(p => p.Value.EnumerateArray().Select(v => v.GetString())));
            }
            else if (doc.RootElement.TryGetProperty("detail", out var d) && d.GetString() is { Length: > 0 } s)
            {
                // An empty detail string is passed over in favour of title or the fallback.
                detail = s;
            }
            else if (doc.RootElement.TryGetProperty("title", out var t) && t.GetString() is { Length: > 0 } title)
            {
                detail = title;
            }
        }
        catch (JsonException)
        {
        }
        // The status code goes with the exception, so callers can tell a 401 from a 404.
        throw new ApiException(detail, resp.StatusCode);
    }
}
