using Microsoft.AspNetCore.Http;

namespace AlreLio.Api.Auth;

/// <summary>
/// Resolves Management API credentials (environment or stored management token) and enforces permission checks.
/// </summary>
public interface IManagementAuthorizer
{
  /// <summary>
  /// Recomputes cached credentials from <see cref="AlreLio.Shared.Configuration.AppConfig" /> (for example after <c>POST /api/config/reload</c>).
  /// </summary>
  void ReloadCredentials();

  /// <summary>
  /// Validates a Bearer token value without attaching authentication to an HTTP request.
  /// </summary>
  /// <param name="token">Bearer token value.</param>
  /// <returns>The resolved principal, or null when the token is missing or unauthorized.</returns>
  ManagementPrincipal? ValidateToken(string? token);

  /// <summary>
  /// Resolves the management principal from Bearer token or shape-matched client certificate fallback.
  /// </summary>
  ManagementPrincipal? Authenticate(HttpContext ctx);

  /// <summary>
  /// Returns true when the principal has the specified permission.
  /// </summary>
  /// <param name="principal">Authenticated principal.</param>
  /// <param name="permission">Required permission.</param>
  bool IsAuthorized(ManagementPrincipal principal, string permission);
}
