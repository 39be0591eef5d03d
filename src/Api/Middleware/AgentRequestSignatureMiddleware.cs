/*
 * Checks a signature on POST requests to the client credential and certificate routes before
 * passing them on. The request body is buffered and hashed, and the signature header is parsed
 * into an envelope. The envelope's agent id, timestamp, nonce, body hash, method and path are
 * compared with the request and the caller's identity, and the envelope is then verified with the
 * RSA public key of the connection's client certificate. Any failed check ends the request with a
 * 403 JSON error. Replay is blocked by recording each nonce in a shared memory cache.
 */
using System.Security.Cryptography.X509Certificates;
using AlreLio.Api.Auth;
using AlreLio.Shared.Api;
using AlreLio.Shared.Crypto;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlreLio.Api.Middleware;

public sealed class AgentRequestSignatureMiddleware
{
    private readonly RequestDelegate _next;
    private readonly IMemoryCache _nonceCache;
    private readonly IHostEnvironment _environment;
    private readonly ILogger<AgentRequestSignatureMiddleware> _logger;

    public AgentRequestSignatureMiddleware(
        RequestDelegate next,
        IMemoryCache nonceCache,
        IHostEnvironment environment,
        ILogger<AgentRequestSignatureMiddleware> logger)
    {
        _next = next;
        _nonceCache = nonceCache;
        _environment = environment;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        if (!RequiresSignature(context))
        {
            await _next(context).ConfigureAwait(false);
            return;
        }

        // In the Testing environment, a request with the testing client header skips every
        // signature check.
        if (_environment.IsEnvironment("Testing") &&
            context.Request.Headers.ContainsKey("X-Testing-Client-Id"))
        {
            await _next(context).ConfigureAwait(false);
            return;
        }

        // A request without an identity is passed on without signature checks.
        var identity = AgentAuthorization.GetIdentity(context);
        if (identity is null)
        {
            await _next(context).ConfigureAwait(false);
            return;
        }

        // Buffering lets the body be read here for hashing and then rewound to position 0, so the
        // endpoint further on can still read it; without the rewind it would read an empty body.
        context.Request.EnableBuffering();
        using var bodyBuffer = new MemoryStream();
        await context.Request.Body.CopyToAsync(bodyBuffer, context.RequestAborted).ConfigureAwait(false);
        var bodyBytes = bodyBuffer.ToArray();
        context.Request.Body.Position = 0;

        if (!AgentRequestSignature.TryParseHeader(context.Request.Headers["X-Agent-Signature"], out var envelope, out var parseError))
        {
            await WriteForbiddenAsync(context, parseError ?? "Request signature is required.").ConfigureAwait(false);
            return;
        }

        if (envelope.AgentId != identity.ClientId)
        {
            await WriteForbiddenAsync(context, "Request signature agent id does not match the client certificate.").ConfigureAwait(false);
            return;
        }

        // Duration makes the check symmetric: if MaxSkew is five minutes, timestamps six minutes
        // old and six minutes ahead are both rejected.
        var skew = DateTime.UtcNow - envelope.TimestampUtc;
        if (skew.Duration() > AgentRequestSignature.MaxSkew)
        {
            await WriteForbiddenAsync(context, "Request signature timestamp is outside the allowed window.").ConfigureAwait(false);
            return;
        }

        // Nonces are tracked per client id, so the same nonce from two different clients does not
        // collide.
        var nonceKey = $"agent-sig:{identity.ClientId:N}:{envelope.Nonce:N}";
        if (_nonceCache.TryGetValue(nonceKey, out _))
        {
            await WriteForbiddenAsync(context, "Request signature nonce was already used.").ConfigureAwait(false);
            return;
        }

        // The nonce is stored before the hash, method, path and key checks, so a request that
        // fails any later check still uses up its nonce. The entry expires after MaxSkew, the
        // width of the accepted timestamp window.
        _nonceCache.Set(nonceKey, true, AgentRequestSignature.MaxSkew);

        var computedBodyHash = AgentRequestSignature.ComputeBodySha256(bodyBytes);
        if (!string.Equals(computedBodyHash, envelope.BodySha256, StringComparison.OrdinalIgnoreCase))
        {
            await WriteForbiddenAsync(context, "Request body does not match the signed payload hash.").ConfigureAwait(false);
            return;
        }

        var path = context.Request.Path;
        // Method is compared ignoring case, path exactly; Path excludes the query string, so the
        // query is not part of this comparison.
        if (!string.Equals(envelope.Method, context.Request.Method, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(envelope.Path, path.Value ?? string.Empty, StringComparison.Ordinal))
        {
            await WriteForbiddenAsync(context, "Request signature does not match the HTTP request.").ConfigureAwait(false);
            return;
        }

        var certificate = context.Connection.ClientCertificate;
        if (certificate is null)
        {
            await WriteForbiddenAsync(context, "A valid client certificate is required.").ConfigureAwait(false);
            return;
        }

        // The certificate and the RSA key taken from it are disposed when the method ends; a
        // certificate without an RSA key gives null here.
        using var cert = new X509Certificate2(certificate);
        using var rsa = cert.GetRSAPublicKey();
        if (rsa is null)
        {
            await WriteForbiddenAsync(context, "Client certificate public key is not supported for request signing.").ConfigureAwait(false);
            return;
        }

        if (!AgentRequestSignature.Verify(rsa, envelope))
        {
            _logger.LogWarning(
                "Agent request signature verification failed (agentId={AgentId}, path={Path})",
                identity.ClientId,
                path.Value ?? "/");
            await WriteForbiddenAsync(context, "Request signature verification failed.").ConfigureAwait(false);
            return;
        }

        await _next(context).ConfigureAwait(false);
    }

    /// <summary>
    /// Prefixes match whole path segments and ignore case, so /certificates/x matches while
    /// /certificatesx does not.
    /// </summary>
    private static bool RequiresSignature(HttpContext context)
    {
        if (!HttpMethods.IsPost(context.Request.Method))
        {
            return false;
        }

        var path = context.Request.Path;
        if (path.StartsWithSegments(AlreLioApiRoutes.Route("/clients/me/credentials"), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return path.StartsWithSegments(AlreLioApiRoutes.Route("/certificates"), StringComparison.OrdinalIgnoreCase);
    }

    private static async Task WriteForbiddenAsync(HttpContext context, string error)
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        await context.Response.WriteAsJsonAsync(new { error }).ConfigureAwait(false);
    }
}
