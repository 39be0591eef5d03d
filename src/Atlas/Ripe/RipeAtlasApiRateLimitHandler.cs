/*
 * Sits in the "RipeAtlas.Api" handler pipeline and holds each outgoing request until the shared
 * limiter grants a permit, then forwards the request unchanged.
 */
namespace AlreLio.Atlas.Ripe;

public sealed class RipeAtlasApiRateLimitHandler : DelegatingHandler
{
    private readonly RipeAtlasApiRateLimiter _rateLimiter;

    public RipeAtlasApiRateLimitHandler(RipeAtlasApiRateLimiter rateLimiter)
    {
        _rateLimiter = rateLimiter;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The wait honours the token, so a cancellation here throws before anything is sent.
        await _rateLimiter.WaitForPermitAsync(cancellationToken).ConfigureAwait(false);
        return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }
}
