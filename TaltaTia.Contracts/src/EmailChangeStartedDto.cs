/*
 * Immutable record holding one string, the address reported as sent to.
 */
namespace TaltaTia.Contracts;

public sealed record EmailChangeStartedDto(string SentTo);
