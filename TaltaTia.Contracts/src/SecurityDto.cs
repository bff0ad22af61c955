/*
 * Immutable snapshot of account security state, where PendingEmail and DeleteBlocker default to
 * null when omitted.
 */
namespace TaltaTia.Contracts;

public sealed record SecurityDto(
    string Email,
    bool EmailConfirmed,
    bool TwoFactorEnabled,
    int RecoveryCodesLeft,
    string? PendingEmail = null,
    string? DeleteBlocker = null);
