namespace AlreLio.Api.Auth;

/// <summary>
/// Identifies the caller of a Management API request: the user id recorded for audit attribution,
/// the token the caller presented, and whether the caller is an administrator.
/// </summary>
public sealed record ManagementPrincipal(string UserId, string? Token, bool IsAdmin);
