/*
 * STAND-IN server (see Program.cs). Register, sign in (password, lockout, two-factor) and refresh.
 */
using System.Security.Cryptography;
using TaltaTia.Contracts;

namespace TaltaTia.Server;

public sealed partial class Account
{
    public int FailedLogins { get; set; }
    public DateTime LockedUntil { get; set; }
    public string? TotpSecret { get; set; }
    public string? PendingTotpSecret { get; set; }
    public List<string> RecoveryCodes { get; set; } = [];
}

public static class AuthEndpoints
{
    public const int MaxFailures = 5;
    public static readonly TimeSpan Lockout = TimeSpan.FromMinutes(10);

    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<Store>();

        app.MapPost("/api/auth/register", (RegisterRequest req) =>
        {
            var email = (req.Email ?? "").Trim();
            CheckEmail(email);
            CheckNewPassword(req.Password);
            lock (store.Sync)
            {
                if (store.FindByEmail(email) is not null) throw new ApiError(409, "An account with that email already exists. Sign in instead.");
                var a = new Account { Email = email, CreatedUtc = store.Now, DisplayName = email };
                a.PasswordHash = Store.HashPassword(a, req.Password);
                store.Accounts[a.Id] = a;
                return Results.Ok();
            }
        });

        app.MapPost("/api/auth/login", (LoginRequest req) =>
        {
            lock (store.Sync)
            {
                var a = store.FindByEmail(req.Email ?? "") ?? throw new ApiError(401, "Wrong email or password.");
                if (a.LockedUntil > store.Now) throw new ApiError(401, "LockedOut");
                if (!Store.CheckPassword(a, req.Password)) Fail(store, a, "Wrong email or password.");
                if (a.TotpSecret is not null)
                {
                    if (req.TwoFactorCode is null && req.TwoFactorRecoveryCode is null) throw new ApiError(401, "RequiresTwoFactor");
                    if (!CheckSecondFactor(store, a, req.TwoFactorCode, req.TwoFactorRecoveryCode)) Fail(store, a, "That code didn't work.");
                }
                a.FailedLogins = 0;
                return store.Issue(a);
            }
        });

        app.MapPost("/api/auth/refresh", (RefreshRequest req) =>
        {
            lock (store.Sync) return store.Refresh(req.RefreshToken);
        });
    }

    public static void CheckEmail(string email)
    {
        if (email.Length is < 3 or > 254 || !email.Contains('@') || email.StartsWith('@') || email.EndsWith('@') || email.Any(char.IsWhiteSpace))
            throw ApiError.Invalid("Email", "Enter a valid email address.");
    }

    public static void CheckNewPassword(string? password)
    {
        if (password is null || password.Length < 8) throw ApiError.Invalid("Password", "The password must be at least 8 characters long.");
        if (password.Length > 128) throw ApiError.Invalid("Password", "The password can be at most 128 characters long.");
    }

    /// <summary>An authenticator code, or a recovery code, which is used up.</summary>
    public static bool CheckSecondFactor(Store store, Account a, string? code, string? recovery)
    {
        if (a.TotpSecret is null) return true;
        if (code is not null) return Totp.Check(a.TotpSecret, AccountRules.NormalizeAuthenticatorCode(code), store.Now);
        var match = a.RecoveryCodes.FirstOrDefault(c => string.Equals(c, recovery?.Trim(), StringComparison.OrdinalIgnoreCase));
        return match is not null && a.RecoveryCodes.Remove(match);
    }

    public static List<string> NewRecoveryCodes()
        => Enumerable.Range(0, 10).Select(_ => Convert.ToHexString(RandomNumberGenerator.GetBytes(5)).ToLowerInvariant().Insert(5, "-")).ToList();

    private static void Fail(Store store, Account a, string message)
    {
        if (++a.FailedLogins >= MaxFailures)
        {
            a.FailedLogins = 0;
            a.LockedUntil = store.Now + Lockout;
            throw new ApiError(401, "LockedOut");
        }
        throw new ApiError(401, message);
    }
}
