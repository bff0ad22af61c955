/*
 * Outcome of a navigation: a success flag with optional URL and error.
 */
namespace PellaRo.Core;

public sealed record NavigationResult(string? Url, bool IsSuccess, string? Error);
