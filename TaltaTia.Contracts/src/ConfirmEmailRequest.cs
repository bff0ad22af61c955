/*
 * Immutable record holding the single code string submitted for email confirmation.
 */
namespace TaltaTia.Contracts;

public sealed record ConfirmEmailRequest(string Code);
