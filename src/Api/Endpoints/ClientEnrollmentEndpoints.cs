/*
 * Exposes an anonymous POST endpoint that enrolls an agent from a one-time token and a certificate
 * signing request. The handler checks the required fields and rate-limits by client IP and by a
 * hash of the token. It then sends a command to the enrollment service and returns the issued
 * certificate, CA chain, thumbprint and expiry. Presence is recorded for the new client
 * afterwards, and a failure there does not fail the request. InvalidOperationException and
 * ArgumentException from enrollment become 400 responses whose text passes through
 * ClientEnrollmentApiErrors.MapInvalidOperationMessage.
 */
using AlreLio.Api.Middleware;
using AlreLio.Shared.Api;
using AlreLio.Shared.Crypto;
using AlreLio.Shared.Http;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace AlreLio.Api.Endpoints;

internal static class ClientEnrollmentEndpoints
{
    /// <summary>
    /// Registers the route as AlreLio API POST "/clients/enroll", open to anonymous callers and
    /// tagged "Agents".
    /// </summary>
    public static void MapClientEnrollmentEndpoints(this WebApplication app)
    {
        app.MapPost(
                AlreLioApiRoutes.Route("/clients/enroll"),
                async (
                    HttpContext ctx,
                    IClientEnrollmentService enrollment,
                    IAgentPresenceService presence,
                    ClientEnrollmentRateLimiter rateLimiter,
                    ILogger<Program> logger,
                    ClientEnrollRequest body,
                    CancellationToken ct) =>
                {
                    // These checks return before the rate limiter is called, so malformed bodies
                    // never take from either bucket.
                    if (string.IsNullOrWhiteSpace(body.Token))
                        return Results.BadRequest(new { error = "Enrollment token is required." });
                    if (string.IsNullOrWhiteSpace(body.CsrPem))
                        return Results.BadRequest(new { error = "CSR PEM is required." });
                    if (body.CustodyProfile is null)
                        return Results.BadRequest(new { error = "Custody profile is required." });

                    var clientIp = HttpContextClientIp.GetClientIp(ctx);
                    // Requests whose IP cannot be determined all share the single "ip:unknown"
                    // bucket.
                    var rateLimitIp = clientIp ?? "unknown";
                    // Only the limiter key uses the trimmed token, so " abc " and "abc" count
                    // against the same bucket; the command below receives body.Token as sent.
                    var tokenHash = PlatformCaCrypto.HashEnrollmentToken(body.Token.Trim());
                    // Both buckets must grant a permit; because of short-circuiting, a refused IP
                    // bucket means the token bucket is not tried for this request.
                    if (!rateLimiter.TryAcquire("ip:" + rateLimitIp, out _)
                        || !rateLimiter.TryAcquire("token:" + tokenHash, out _))
                    {
                        logger.LogWarning(
                            "Enrollment rate limit exceeded for remote {RemoteIp}",
                            rateLimitIp);
                        return Results.Json(
                            new { error = "Too many enrollment attempts. Wait a minute and try again." },
                            statusCode: 429);
                    }

                    try
                    {
                        // Calling CustodyProfile.Value cannot throw here because a null profile
                        // was rejected above.
                        var result = await enrollment.EnrollAsync(new ClientEnrollmentCommand
                        {
                            EnrollmentToken = body.Token,
                            CsrPem = body.CsrPem,
                            CustodyProfile = body.CustodyProfile.Value,
                            PublicKeyFingerprintSha256 = body.PublicKeyFingerprintSha256,
                            NodeFingerprint = body.NodeFingerprint
                        }, ct).ConfigureAwait(false);

                        // Seed presence from the enrollment request's source IP.
                        try
                        {
                            // Receives the raw, possibly null client IP rather than the "unknown"
                            // fallback used for rate limiting.
                            await presence.TouchAsync(result.ClientId, clientIp, ct).ConfigureAwait(false);
                        }
                        catch (Exception touchEx)
                        {
                            // The exception is logged and swallowed, so the client still receives
                            // the certificate already issued by EnrollAsync.
                            logger.LogWarning(
                                touchEx,
                                "Failed to record presence after enrollment (clientId={ClientId})",
                                result.ClientId);
                        }

                        logger.LogInformation(
                            "Agent enrolled (agentId={AgentId}, thumbprint={Thumbprint})",
                            result.ClientId,
                            result.ThumbprintSha256);

                        return Results.Ok(new
                        {
                            clientId = result.ClientId,
                            certificatePem = result.ClientCertificatePem,
                            caChainPem = result.CaChainPem,
                            thumbprintSha256 = result.ThumbprintSha256,
                            notAfterUtc = result.NotAfterUtc
                        });
                    }
                    catch (InvalidOperationException ex)
                    {
                        // Logs the mapped message rather than the raw exception, and the same
                        // mapped text is returned to the caller.
                        logger.LogWarning(
                            "Enrollment rejected for remote {RemoteIp}: {Reason}",
                            rateLimitIp,
                            ClientEnrollmentApiErrors.MapInvalidOperationMessage(ex.Message));
                        return Results.BadRequest(new
                        {
                            error = ClientEnrollmentApiErrors.MapInvalidOperationMessage(ex.Message)
                        });
                    }
                    catch (ArgumentException ex)
                    {
                        // Unlike the branch above, this log includes the exception; any other
                        // exception type is not caught here.
                        logger.LogWarning(
                            ex,
                            "Enrollment validation failed for remote {RemoteIp}",
                            rateLimitIp);
                        return Results.BadRequest(new
                        {
                            error = ClientEnrollmentApiErrors.MapInvalidOperationMessage(ex.Message)
                        });
                    }
                })
            .AllowAnonymous()
            .WithTags("Agents")
            .WithSummary("Enroll an agent using a one-time token and CSR");
    }
}

/// <summary>
/// JSON body for the enroll endpoint. CustodyProfile is nullable and read through a custom
/// converter, so a missing profile reaches the handler as null and is rejected there. The two
/// fingerprint fields are optional and forwarded unchanged.
/// </summary>
public sealed record ClientEnrollRequest(
    string Token,
    string CsrPem,
    [property: System.Text.Json.Serialization.JsonConverter(typeof(AgentIdentityCustodyProfileKindJsonConverter))]
    AgentIdentityCustodyProfileKind? CustodyProfile,
    string? PublicKeyFingerprintSha256,
    string? NodeFingerprint);
