/*
 * STAND-IN server (see Program.cs). All state lives in this one in-memory object: accounts and
 * their tokens here; the route files keep their own collections in `partial class Store` files.
 * Handlers hold `lock (store.Sync)` while they read or change it.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Identity;
using TaltaTia.Contracts;

namespace TaltaTia.Server;

public sealed partial class Account
{
    public Guid Id { get; } = Guid.NewGuid();
    public required string Email { get; set; }
    public string PasswordHash { get; set; } = "";
    public DateTime CreatedUtc { get; init; }
    public bool EmailConfirmed { get; set; }
    /// <summary>Roles are read from here on every request, so a new role counts at once.</summary>
    public HashSet<string> Roles { get; } = [];
    public string DisplayName { get; set; } = "";
    public string Bio { get; set; } = "";
    public string? AvatarUrl { get; set; }
    public bool NameChosen { get; set; }
}

public sealed partial class Store(string dataDir)
{
    public static readonly TimeSpan AccessLifetime = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(30);
    private static readonly PasswordHasher<Account> Hasher = new();

    /// <summary>The folder for what must outlive a restart (the signing key).</summary>
    public string DataDir { get; } = dataDir;
    public object Sync { get; } = new();
    /// <summary>Added to the real clock; tests move it forward to expire tokens and codes.</summary>
    public TimeSpan ClockOffset { get; set; }
    public DateTime Now => DateTime.UtcNow + ClockOffset;

    public Dictionary<Guid, Account> Accounts { get; } = [];
    private readonly Dictionary<string, (Guid User, DateTime Expires)> _access = [];
    private readonly Dictionary<string, (Guid User, DateTime Expires)> _refresh = [];

    /// <summary>Other route files add what they hold about an account: a reason it can't be
    /// deleted yet (or null), parts of the data export (file name, JSON data), clean-up on delete.</summary>
    public List<Func<Account, string?>> DeleteBlockers { get; } = [];
    public List<Func<Account, (string File, object Data)>> ExportParts { get; } = [];
    public List<Action<Account>> Deleted { get; } = [];

    /// <summary>Mail that would go out (reset and email codes). No mail service exists here, so
    /// each is printed to the console and kept, newest last, where tests can read it.</summary>
    public List<(string To, string Text)> Outbox { get; } = [];

    public void Mail(string to, string text)
    {
        Outbox.Add((to, text));
        Console.WriteLine($"[mail to {to}] {text}");
    }

    public Account? FindByEmail(string email)
        => Accounts.Values.FirstOrDefault(a => string.Equals(a.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));

    public static string HashPassword(Account a, string password) => Hasher.HashPassword(a, password);

    public static bool CheckPassword(Account a, string? password)
        => password is not null && Hasher.VerifyHashedPassword(a, a.PasswordHash, password) != PasswordVerificationResult.Failed;

    public static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>A new access token and single-use refresh token for the account.</summary>
    public AccessTokenResponse Issue(Account a)
    {
        var access = NewToken();
        var refresh = NewToken();
        _access[access] = (a.Id, Now + AccessLifetime);
        _refresh[refresh] = (a.Id, Now + RefreshLifetime);
        return new AccessTokenResponse("Bearer", access, (long)AccessLifetime.TotalSeconds, refresh);
    }

    /// <summary>Spends a refresh token (it is gone afterwards, so a reused one is refused) and
    /// answers a new pair.</summary>
    public AccessTokenResponse Refresh(string refreshToken)
    {
        if (!_refresh.Remove(refreshToken ?? "", out var grant) || grant.Expires <= Now || !Accounts.TryGetValue(grant.User, out var a))
            throw new ApiError(401, "This sign-in has expired. Sign in again.");
        return Issue(a);
    }

    /// <summary>Ends every session of the user, access and refresh tokens alike.</summary>
    public void RevokeSessions(Guid userId)
    {
        foreach (var k in _access.Where(p => p.Value.User == userId).Select(p => p.Key).ToList()) _access.Remove(k);
        foreach (var k in _refresh.Where(p => p.Value.User == userId).Select(p => p.Key).ToList()) _refresh.Remove(k);
    }

    /// <summary>The signed-in caller, from the bearer token; 401 when there is none or it expired.</summary>
    public Account Me(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
        if (_access.TryGetValue(token, out var grant) && grant.Expires > Now && Accounts.TryGetValue(grant.User, out var a)) return a;
        throw new ApiError(401, "Sign in first.");
    }

    /// <summary>Social and community writes need a chosen name; the launcher looks for "display name".</summary>
    public static void RequireName(Account a)
    {
        if (!a.NameChosen) throw new ApiError(409, "Choose a display name first.");
    }
}

/// <summary>Routes whose handler runs under the store's lock with the signed-in caller (401 otherwise).</summary>
public static class AuthedEndpoints
{
    public static RouteHandlerBuilder MapAuthed(this WebApplication app, string method, string pattern, Func<HttpContext, Account, IResult> handler)
    {
        var store = app.Services.GetRequiredService<Store>();
        return app.MapMethods(pattern, [method], (HttpContext http) => { lock (store.Sync) return handler(http, store.Me(http)); });
    }

    /// <summary>The same with a JSON body of type T.</summary>
    public static RouteHandlerBuilder MapAuthed<T>(this WebApplication app, string method, string pattern, Func<HttpContext, Account, T, IResult> handler)
    {
        var store = app.Services.GetRequiredService<Store>();
        return app.MapMethods(pattern, [method], (HttpContext http, T body) => { lock (store.Sync) return handler(http, store.Me(http), body); });
    }

    /// <summary>A {name:guid} route value.</summary>
    public static Guid Id(this HttpContext http, string name = "id") => Guid.Parse((string)http.GetRouteValue(name)!);
}
