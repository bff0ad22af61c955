/*
 * Immutable record pairing a requested new email with the account password.
 */
namespace TaltaTia.Contracts;

public sealed record ChangeEmailRequest(
    string NewEmail,
    string Password);
