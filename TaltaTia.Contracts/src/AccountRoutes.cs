/*
 * Fixes the URL paths of the account endpoints as constants so every caller uses the same
 * spelling.
 */
namespace TaltaTia.Contracts;

/// <summary>
/// The account lifecycle routes, shared here so the route strings have exactly one spelling.
/// </summary>
public static class AccountRoutes
{
    /// <summary>
    /// Every route below starts with this value but is spelled out in full, so editing Root alone
    /// moves none of them.
    /// </summary>
    public const string Root = "/api/account";

    public const string Security = "/api/account/security";

    public const string Password = "/api/account/password";
    public const string ForgotPassword = "/api/account/password/forgot";
    public const string ResetPassword = "/api/account/password/reset";
    public const string SignOutOthers = "/api/account/sign-out-others";

    /// <summary>
    /// The setup, enable, disable and recovery-code routes all sit under the shared
    /// /api/account/two-factor segment.
    /// </summary>
    public const string TwoFactorSetup = "/api/account/two-factor/setup";
    public const string TwoFactorEnable = "/api/account/two-factor/enable";
    public const string TwoFactorDisable = "/api/account/two-factor/disable";
    public const string RecoveryCodes = "/api/account/two-factor/recovery-codes";

    public const string ChangeEmail = "/api/account/email/change";
    public const string ConfirmEmail = "/api/account/email/confirm";
    public const string CancelEmail = "/api/account/email/cancel";

    public const string Delete = "/api/account/delete";
    public const string Export = "/api/account/export";
}
