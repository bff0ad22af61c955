/*
 * STAND-IN server (see Program.cs). The signed-in player's own account: security summary,
 * password, reset by a mailed code, two-factor, email change, deletion, data export, profile.
 * Codes that would go by mail are printed to the console (Store.Mail).
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using TaltaTia.Contracts;

namespace TaltaTia.Server;

public sealed partial class Account
{
    public string? ResetCode { get; set; }
    public DateTime ResetExpires { get; set; }
    public string? PendingEmail { get; set; }
    public string? EmailCode { get; set; }
    public DateTime EmailCodeExpires { get; set; }
}

public static class AccountEndpoints
{
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(30);
    public const int MaxDisplayName = 32;
    public const int MaxBio = 500;

    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<Store>();

        // Other sessions end; the caller carries on with the pair answered.
        AccessTokenResponse Renew(Account a) { store.RevokeSessions(a.Id); return store.Issue(a); }

        app.MapAuthed("GET", AccountRoutes.Security, (_, a) => Results.Ok(new SecurityDto(a.Email, a.EmailConfirmed, a.TotpSecret is not null,
            a.TotpSecret is null ? 0 : a.RecoveryCodes.Count, a.PendingEmail, DeleteBlocker(store, a))));

        app.MapAuthed<ChangePasswordRequest>("POST", AccountRoutes.Password, (_, a, req) =>
        {
            CheckPassword(a, req.CurrentPassword, "CurrentPassword");
            AuthEndpoints.CheckNewPassword(req.NewPassword);
            a.PasswordHash = Store.HashPassword(a, req.NewPassword);
            return Results.Ok(Renew(a));
        });

        app.MapAuthed("POST", AccountRoutes.SignOutOthers, (_, a) => Results.Ok(Renew(a)));

        app.MapPost(AccountRoutes.ForgotPassword, (ForgotPasswordRequest req) =>
        {
            lock (store.Sync)
            {
                // Answered alike whether or not the account exists.
                if (store.FindByEmail(req.Email ?? "") is { } a)
                {
                    a.ResetCode = NewCode();
                    a.ResetExpires = store.Now + CodeLifetime;
                    store.Mail(a.Email, $"Your TaltaTia password reset code is {a.ResetCode}. It works for 30 minutes.");
                }
                return Results.Ok();
            }
        });

        app.MapPost(AccountRoutes.ResetPassword, (ResetPasswordRequest req) =>
        {
            lock (store.Sync)
            {
                var a = store.FindByEmail(req.Email ?? "");
                if (a?.ResetCode is null || a.ResetExpires <= store.Now || !SameCode(a.ResetCode, req.Code))
                    throw ApiError.Invalid("Code", "That code is wrong or has expired. Ask for a new one.");
                AuthEndpoints.CheckNewPassword(req.NewPassword);
                a.PasswordHash = Store.HashPassword(a, req.NewPassword);
                a.ResetCode = null;
                a.FailedLogins = 0;
                a.LockedUntil = default;
                store.RevokeSessions(a.Id);
                return Results.Ok();
            }
        });

        app.MapAuthed("POST", AccountRoutes.TwoFactorSetup, (_, a) =>
        {
            if (a.TotpSecret is not null) throw new ApiError(409, "Two-factor sign-in is already on.");
            a.PendingTotpSecret = Totp.NewSecret();
            var uri = $"otpauth://totp/TaltaTia:{Uri.EscapeDataString(a.Email)}?secret={a.PendingTotpSecret}&issuer=TaltaTia&algorithm=SHA1&digits=6&period=30";
            return Results.Ok(new TwoFactorSetupDto(a.PendingTotpSecret, uri));
        });

        app.MapAuthed<EnableTwoFactorRequest>("POST", AccountRoutes.TwoFactorEnable, (_, a, req) =>
        {
            CheckPassword(a, req.Password, "Password");
            if (a.PendingTotpSecret is null) throw new ApiError(409, "Start the two-factor setup first.");
            if (!Totp.Check(a.PendingTotpSecret, AccountRules.NormalizeAuthenticatorCode(req.Code ?? ""), store.Now))
                throw ApiError.Invalid("Code", "That code didn't work. Check your authenticator app's clock and use the newest code.");
            a.TotpSecret = a.PendingTotpSecret;
            a.PendingTotpSecret = null;
            a.RecoveryCodes = AuthEndpoints.NewRecoveryCodes();
            return Results.Ok(new TwoFactorEnabledDto([.. a.RecoveryCodes], Renew(a)));
        });

        app.MapAuthed<PasswordConfirmRequest>("POST", AccountRoutes.TwoFactorDisable, (_, a, req) =>
        {
            CheckPassword(a, req.Password, "Password");
            a.TotpSecret = null;
            a.RecoveryCodes = [];
            return Results.Ok(Renew(a));
        });

        app.MapAuthed<PasswordConfirmRequest>("POST", AccountRoutes.RecoveryCodes, (_, a, req) =>
        {
            CheckPassword(a, req.Password, "Password");
            if (a.TotpSecret is null) throw new ApiError(409, "Two-factor sign-in is off, so there are no recovery codes.");
            a.RecoveryCodes = AuthEndpoints.NewRecoveryCodes();
            return Results.Ok(new RecoveryCodesDto([.. a.RecoveryCodes]));
        });

        app.MapAuthed<ChangeEmailRequest>("POST", AccountRoutes.ChangeEmail, (_, a, req) =>
        {
            CheckPassword(a, req.Password, "Password");
            var email = (req.NewEmail ?? "").Trim();
            AuthEndpoints.CheckEmail(email);
            if (store.FindByEmail(email) is not null) throw new ApiError(409, "Another account already uses that email.");
            a.PendingEmail = email;
            a.EmailCode = NewCode();
            a.EmailCodeExpires = store.Now + CodeLifetime;
            store.Mail(email, $"Your TaltaTia email confirmation code is {a.EmailCode}. It works for 30 minutes.");
            return Results.Ok(new EmailChangeStartedDto(email));
        });

        app.MapAuthed<ConfirmEmailRequest>("POST", AccountRoutes.ConfirmEmail, (_, a, req) =>
        {
            if (a.PendingEmail is null) throw new ApiError(409, "No email change is waiting.");
            if (a.EmailCode is null || a.EmailCodeExpires <= store.Now || !SameCode(a.EmailCode, req.Code))
                throw ApiError.Invalid("Code", "That code is wrong or has expired.");
            if (store.FindByEmail(a.PendingEmail) is not null) throw new ApiError(409, "Another account already uses that email.");
            a.Email = a.PendingEmail;
            a.EmailConfirmed = true;
            a.PendingEmail = a.EmailCode = null;
            return Results.Ok(Renew(a));
        });

        app.MapAuthed("POST", AccountRoutes.CancelEmail, (_, a) =>
        {
            a.PendingEmail = a.EmailCode = null;
            return Results.NoContent();
        });

        app.MapAuthed<DeleteAccountRequest>("POST", AccountRoutes.Delete, (_, a, req) =>
        {
            CheckPassword(a, req.Password, "Password");
            if (a.TotpSecret is not null)
            {
                var code = req.Code?.Trim();
                var isTotp = code is not null && AccountRules.NormalizeAuthenticatorCode(code) is { Length: 6 } digits && digits.All(char.IsDigit);
                if (code is null || !AuthEndpoints.CheckSecondFactor(store, a, isTotp ? code : null, isTotp ? null : code))
                    throw ApiError.Invalid("Code", "Enter a current code from your authenticator app, or a recovery code.");
            }
            if (DeleteBlocker(store, a) is { } blocker) throw new ApiError(409, blocker);
            foreach (var cleanUp in store.Deleted) cleanUp(a);
            store.RevokeSessions(a.Id);
            store.Accounts.Remove(a.Id);
            return Results.NoContent();
        });

        app.MapAuthed<PasswordConfirmRequest>("POST", AccountRoutes.Export, (_, a, req) =>
        {
            CheckPassword(a, req.Password, "Password");
            var parts = new List<(string File, object Data)>
            {
                ("account.json", new { a.Id, a.Email, a.EmailConfirmed, a.CreatedUtc, a.DisplayName, a.Bio, a.AvatarUrl,
                    TwoFactorEnabled = a.TotpSecret is not null, Roles = a.Roles.Order().ToList() }),
            };
            parts.AddRange(store.ExportParts.Select(part => part(a)));
            using var buffer = new MemoryStream();
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                foreach (var (file, data) in parts)
                {
                    using var entry = zip.CreateEntry(file).Open();
                    JsonSerializer.Serialize(entry, data, JsonSerializerOptions.Web);
                }
            return Results.File(buffer.ToArray(), "application/zip", "taltatia-data.zip");
        });

        app.MapAuthed("GET", "/api/me/profile", (_, a) => Results.Ok(Profile(a)));

        app.MapAuthed<UpdateProfileRequest>("PUT", "/api/me/profile", (_, a, req) =>
        {
            var name = (req.DisplayName ?? "").Trim();
            if (name.Length == 0 || name.Length > MaxDisplayName)
                throw ApiError.Invalid("DisplayName", $"Choose a display name of 1 to {MaxDisplayName} characters.");
            var bio = (req.Bio ?? "").Trim();
            if (bio.Length > MaxBio) throw ApiError.Invalid("Bio", $"The bio can be at most {MaxBio} characters.");
            if (req.AvatarUrl is { } url && !(Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme is "https" or "http"))
                throw ApiError.Invalid("AvatarUrl", "The avatar must be a web address.");
            a.DisplayName = name;
            a.Bio = bio;
            a.AvatarUrl = req.AvatarUrl;
            a.NameChosen = true;
            return Results.Ok(Profile(a));
        });
    }

    public static ProfileDto Profile(Account a) => new(a.Id, a.Email, a.DisplayName, a.Bio, a.AvatarUrl, a.CreatedUtc, a.NameChosen);

    private static string? DeleteBlocker(Store store, Account a)
        => store.DeleteBlockers.Select(b => b(a)).FirstOrDefault(r => r is not null);

    /// <summary>A wrong password on a signed-in route is a 400, not a 401: a 401 would make the
    /// launcher refresh its session and try again.</summary>
    private static void CheckPassword(Account a, string? password, string field)
    {
        if (!Store.CheckPassword(a, password)) throw ApiError.Invalid(field, "The password is wrong.");
    }

    private static string NewCode() => RandomNumberGenerator.GetInt32(0, 100_000_000).ToString("D8");

    private static bool SameCode(string expected, string? given)
        => CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(expected), System.Text.Encoding.ASCII.GetBytes((given ?? "").Trim()));
}
