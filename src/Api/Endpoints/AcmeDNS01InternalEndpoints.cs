/*
 * Registers one hidden POST endpoint that DNS-01 hook scripts call to publish or remove an ACME
 * challenge record. A request passes body, token and field checks in that order. The domain bound
 * to the token's session is then passed to the challenge presenter, together with the domain and
 * validation from the body. Presenter exceptions become 422 or 400 responses.
 */
using static System.StringComparison;
using AlreLio.Shared.Api;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.AspNetCore.Mvc;

namespace AlreLio.Api.Endpoints;

/// <summary>
/// Token-authenticated callbacks for ACME DNS-01 hooks.
/// </summary>
internal static class AcmeDNS01InternalEndpoints
{
    /// <summary>
    /// A missing, empty or whitespace-only value in this header yields 401 before the session store
    /// is consulted.
    /// </summary>
    public const string TokenHeaderName = "X-Acme-Dns-Token";

    public static void MapAcmeDNS01InternalEndpoints(this WebApplication app)
    {
        app.MapPost("/v1/api/internal/acme/dns-01", async (
                [FromBody] AcmeDNS01HookRequest? body,
                HttpContext ctx,
                [FromServices] AcmeDNS01SessionStore sessions,
                [FromServices] IAcmeDNS01ChallengePresenter presenter) =>
            {
                // A missing body is rejected before the token is examined, so a call with neither
                // body nor token gets 400 rather than 401.
                if (body is null)
                    return Results.BadRequest(new ApiErrorResponse("Request body is required."));

                if (!ctx.Request.Headers.TryGetValue(TokenHeaderName, out var tokenValues) ||
                    string.IsNullOrWhiteSpace(tokenValues.ToString()))
                    return Results.Unauthorized();

                // The domain yielded here comes from the session, not the request, and goes to the
                // presenter as its first argument.
                if (!sessions.TryValidate(tokenValues.ToString(), out var domain))
                    return Results.Unauthorized();

                if (string.IsNullOrWhiteSpace(body.Domain))
                    return Results.BadRequest(new ApiErrorResponse("domain is required."));

                // Validation may be blank only for cleanup. This check runs before the action is
                // examined, so an unknown action with blank validation reports the validation
                // error rather than the action error.
                if (string.IsNullOrWhiteSpace(body.Validation) &&
                    !string.Equals(body.Action, "cleanup", OrdinalIgnoreCase))
                    return Results.BadRequest(new ApiErrorResponse("validation is required."));

                try
                {
                    // present and auth are synonyms, and Validation is known to be non-blank here.
                    if (string.Equals(body.Action, "present", OrdinalIgnoreCase) ||
                        string.Equals(body.Action, "auth", OrdinalIgnoreCase))
                    {
                        await presenter
                            .PresentAsync(domain, body.Domain.Trim(), body.Validation.Trim(), ctx.RequestAborted)
                            .ConfigureAwait(false);
                    }
                    else if (string.Equals(body.Action, "cleanup", OrdinalIgnoreCase))
                    {
                        await presenter
                            .CleanupAsync(domain, body.Domain.Trim(), body.Validation?.Trim() ?? "",
                                ctx.RequestAborted)
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        return Results.BadRequest(
                            new ApiErrorResponse("action must be present or cleanup."));
                    }
                }
                catch (InvalidOperationException ex)
                {
                    // InvalidOperationException becomes 422, and ArgumentException and its
                    // subclasses become 400, each with its message mapped by ManagementApiErrors.
                    return Results.UnprocessableEntity(
                        new ApiErrorResponse(ManagementApiErrors.MapInvalidOperation(ex.Message)));
                }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(
                        new ApiErrorResponse(ManagementApiErrors.MapArgument(ex.Message)));
                }

                return Results.Ok(new { success = true });
            })
            .WithSummary("Internal ACME DNS-01 hook callback (token-authenticated)")
            .WithTags("Internal — ACME DNS-01")
            .ExcludeFromDescription();
    }
}
