/*
 * Issues replacement identity certificates to an agent that is already authenticated, either
 * renewing on its current key or rotating to a new key. Both handlers check the required body
 * fields, resolve the caller's identity, and call IAgentIdentityCredentialService with the client
 * id and the thumbprint of the presented certificate. They then record presence and return the new
 * credential material through ToEnrollResponse. Presence is recorded only after the service call
 * succeeds, and any failure there is swallowed so it never changes the response.
 */
using System.Text.Json.Serialization;
using AlreLio.Api.Auth;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using AlreLio.Shared.Http;
using AlreLio.Shared.Api;

namespace AlreLio.Api.Endpoints;

internal static class ClientCredentialEndpoints
{
    public static void MapClientCredentialEndpoints(this WebApplication app)
    {
        // The body is bound with [FromBody] rather than read by hand, and the CSR is checked
        // before the identity.
        app.MapPost(AlreLioApiRoutes.Route("/clients/me/credentials/renew"), async Task<IResult> (
            HttpContext ctx,
            [Microsoft.AspNetCore.Mvc.FromServices] IAgentIdentityCredentialService credentials,
            [Microsoft.AspNetCore.Mvc.FromServices] IAgentPresenceService presence,
            [Microsoft.AspNetCore.Mvc.FromBody] ClientCredentialRenewRequest body,
            CancellationToken ct) =>
        {
            // Null, empty or whitespace-only CSR text is rejected with 400 before the identity is
            // looked up.
            if (string.IsNullOrWhiteSpace(body.CsrPem))
            {
                return Results.BadRequest(new { error = "CSR PEM is required." });
            }

            var identity = AgentAuthorization.GetIdentity(ctx);
            if (identity is null)
            {
                return Results.Unauthorized();
            }

            try
            {
                // Renewal sends only the CSR and the current certificate thumbprint; no new key
                // fingerprint or custody profile is sent, unlike rotation.
                var result = await credentials.RenewAsync(
                    identity.ClientId,
                    body.CsrPem,
                    identity.ThumbprintSha256,
                    ct).ConfigureAwait(false);
                await TouchPresenceAsync(ctx, presence, identity.ClientId, ct).ConfigureAwait(false);
                return Results.Ok(ToEnrollResponse(result));
            }
            catch (InvalidOperationException ex)
            {
                return Results.BadRequest(new { error = ClientEnrollmentApiErrors.MapInvalidOperationMessage(ex.Message) });
            }
        })
        .WithSummary("Renew the agent identity certificate using the current key")
        .WithTags("Agents");

        app.MapPost(AlreLioApiRoutes.Route("/clients/me/credentials/rotate"), async Task<IResult> (
            HttpContext ctx,
            [Microsoft.AspNetCore.Mvc.FromServices] IAgentIdentityCredentialService credentials,
            [Microsoft.AspNetCore.Mvc.FromServices] IAgentPresenceService presence,
            [Microsoft.AspNetCore.Mvc.FromBody] ClientCredentialRotateRequest body,
            CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(body.CsrPem))
            {
                return Results.BadRequest(new { error = "CSR PEM is required." });
            }

            if (string.IsNullOrWhiteSpace(body.PublicKeyFingerprintSha256))
            {
                return Results.BadRequest(new { error = "Public key fingerprint is required." });
            }

            // CustodyProfile is nullable so that an absent value can be told apart from a real
            // enum value; the .Value below is reached only after this check.
            if (body.CustodyProfile is null)
            {
                return Results.BadRequest(new { error = "Custody profile is required." });
            }

            var identity = AgentAuthorization.GetIdentity(ctx);
            if (identity is null)
            {
                return Results.Unauthorized();
            }

            try
            {
                // Rotation sends the new key's fingerprint and custody profile in addition to the
                // current certificate thumbprint.
                var result = await credentials.RotateAsync(
                    identity.ClientId,
                    body.CsrPem,
                    body.CustodyProfile.Value,
                    body.PublicKeyFingerprintSha256,
                    identity.ThumbprintSha256,
                    ct).ConfigureAwait(false);
                await TouchPresenceAsync(ctx, presence, identity.ClientId, ct).ConfigureAwait(false);
                return Results.Ok(ToEnrollResponse(result));
            }
            catch (InvalidOperationException ex)
            {
                return Results.BadRequest(new { error = ClientEnrollmentApiErrors.MapInvalidOperationMessage(ex.Message) });
            }
        })
        .WithSummary("Rotate the agent identity key and issue a new certificate")
        .WithTags("Agents");
    }

    /// <summary>
    /// Because this is an anonymous object, the JSON property names are the camelCase names written
    /// here.
    /// </summary>
    private static object ToEnrollResponse(AgentIdentityCredentialResult result)
    {
        return new
        {
            clientId = result.ClientId,
            clientCertificatePem = result.ClientCertificatePem,
            caChainPem = result.CaChainPem,
            thumbprintSha256 = result.ThumbprintSha256,
            publicKeyFingerprintSha256 = result.PublicKeyFingerprintSha256,
            notAfterUtc = result.NotAfterUtc
        };
    }

    /// <summary>
    /// Presence is best effort: the empty catch drops every exception from the client-IP lookup and
    /// from TouchAsync, cancellation included, so the credentials already issued are still
    /// returned.
    /// </summary>
    private static async Task TouchPresenceAsync(
        HttpContext ctx,
        IAgentPresenceService presence,
        Guid clientId,
        CancellationToken ct)
    {
        try
        {
            await presence.TouchAsync(clientId, HttpContextClientIp.GetClientIp(ctx), ct).ConfigureAwait(false);
        }
        catch
        {
        }
    }
}

public sealed record ClientCredentialRenewRequest(string CsrPem);

/// <summary>
/// CustodyProfile is read with its own converter. The handler, not the record, enforces that all
/// three values are present.
/// </summary>
public sealed record ClientCredentialRotateRequest(
    string CsrPem,
    [property: JsonConverter(typeof(AlreLio.Shared.Persistence.Catalogue.AgentIdentityCustodyProfileKindJsonConverter))]
    AlreLio.Shared.Persistence.Catalogue.AgentIdentityCustodyProfileKind? CustodyProfile,
    string PublicKeyFingerprintSha256);
