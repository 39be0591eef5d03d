using Microsoft.AspNetCore.Http;

namespace AlreLio.Api.Auth;

public static class ManagementAuth
{
    /// <summary>
    /// Returns the result to send if the caller isn't authorized, or null if they are.
    /// Usage at the top of every protected endpoint:
    ///   if (ManagementAuth.Require(ctx, authz, ManagementPermissions.X) is { } denied) return denied;
    /// </summary>
    public static IResult? Require(HttpContext ctx, IManagementAuthorizer authz, string permission)
    {
        // Authentication precedes authorisation: an unauthenticated caller gets 401, an
        // authenticated one lacking the permission gets 403.
        var principal = authz.Authenticate(ctx);
        if (principal is null) return Results.Unauthorized();
        return authz.IsAuthorized(principal, permission) ? null : Results.Forbid();
    }

    /// <summary>
    /// Resolves the authenticated Management user id for audit attribution, or null when the
    /// caller can't be authenticated.
    /// </summary>
    public static string? TryGetAuthenticatedUserId(HttpContext ctx, IManagementAuthorizer authz)
    {
        // Authenticates again from the context rather than reusing an earlier principal, so a
        // caller rejected here yields null.
        return authz.Authenticate(ctx)?.UserId;
    }

    /// <summary>
    /// Audit attribution for mutations.
    /// Uses the authenticated principal's user id when present; otherwise <c>unknown</c>.
    /// </summary>
    public static string ResolveRequestedBy(HttpContext ctx, IManagementAuthorizer authz)
    {
        // Never returns null, so audit records always carry a value even for unauthenticated
        // mutations.
        return TryGetAuthenticatedUserId(ctx, authz) ?? "unknown";
    }
}
