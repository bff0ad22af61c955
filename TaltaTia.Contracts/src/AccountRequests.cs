/*
 * Request and reply bodies of the account security routes (password, reset, two-factor, delete)
 * and the helper that tidies an authenticator code before it is sent.
 */
namespace TaltaTia.Contracts;

public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);

public sealed record ForgotPasswordRequest(string Email);

public sealed record ResetPasswordRequest(string Email, string Code, string NewPassword);

/// <summary>The shared key to type into an authenticator app, and the otpauth:// URI for its QR code.</summary>
public sealed record TwoFactorSetupDto(string SharedKey, string OtpAuthUri);

public sealed record EnableTwoFactorRequest(string Code, string Password);

/// <summary>Turning two-factor on revokes other sessions, so the reply carries a new token pair.</summary>
public sealed record TwoFactorEnabledDto(List<string> RecoveryCodes, AccessTokenResponse Tokens);

public sealed record PasswordConfirmRequest(string Password);

public sealed record RecoveryCodesDto(List<string> Codes);

public sealed record DeleteAccountRequest(string Password, string? Code);

public static class AccountRules
{
    /// <summary>Drops the spaces and dashes people type or paste into "123 456" or "123-456".</summary>
    public static string NormalizeAuthenticatorCode(string code)
        => string.Concat(code.Where(c => !char.IsWhiteSpace(c) && c != '-'));
}
