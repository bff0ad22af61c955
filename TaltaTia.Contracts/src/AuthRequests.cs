namespace TaltaTia.Contracts;

/// <summary>Request body for registering a new account.</summary>
public sealed record RegisterRequest(string Email, string Password);

/// <summary>
/// Request body for signing in, with an optional two-factor code or recovery code.
/// </summary>
public sealed record LoginRequest(string Email, string Password, string? TwoFactorCode = null, string? TwoFactorRecoveryCode = null);

/// <summary>Request body for exchanging a refresh token for a new access token.</summary>
public sealed record RefreshRequest(string RefreshToken);

/// <summary>
/// The bearer-token response returned by login and refresh.
/// </summary>
public sealed record AccessTokenResponse(string TokenType, string AccessToken, long ExpiresIn, string RefreshToken);
