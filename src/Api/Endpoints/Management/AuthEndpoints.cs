/*
 * Maps the "/auth" routes: one exchanges a management token for the caller's identity, the other
 * reports who the current caller is. Both answer with the same LoginResponse shape.
 */
using System.Security.Claims;
using AlreLio.Api.Auth;
using AlreLio.Shared.Api;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace AlreLio.Api.Endpoints.Management;

internal static class AuthEndpoints
{
    public static void MapAuthEndpoints(this WebApplication app)
    {
        var group = app.MapAlreLioApiGroup("/auth");

        group.MapPost("/login", (LoginRequest req, IManagementAuthorizer authz) =>
            {
                // The token comes from the request body; a null principal yields 401, and the
                // response echoes principal.Token as the session token.
                var principal = authz.ValidateToken(req.Token);
                if (principal is null)
                    return Results.Unauthorized();

                // The permission list is ManagementPermissions.All for every caller, whether or
                // not IsAdmin is set.
                return Results.Ok(new LoginResponse(principal.Token, principal.UserId, principal.IsAdmin, ManagementPermissions.All));
            })
            .WithSummary("Authenticate with a management token and receive a session token")
            .WithTags("Auth");

        group.MapGet("/me", (HttpContext ctx, IManagementAuthorizer authz) =>
            {
                // Unlike login, the identity comes from the current request through Authenticate
                // rather than from a body token; null means 401.
                var principal = authz.Authenticate(ctx);
                if (principal is null)
                    return Results.Unauthorized();

                return Results.Ok(new LoginResponse(principal.Token, principal.UserId, principal.IsAdmin, ManagementPermissions.All));
            })
            .WithSummary("Return the identity of the currently authenticated caller")
            .WithTags("Auth");
    }
}
