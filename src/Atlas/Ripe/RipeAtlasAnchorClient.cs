/*
 * Pages through the RIPE Atlas anchors endpoint and gathers every anchor into one list. Each page
 * is fetched through the named "RipeAtlas.Api" client, with the API key in a "Key" authorization
 * header. RipeAtlasJsonParser reads the anchors and the next-page URL from the same body, and the
 * loop runs until that URL comes back blank. Transport failures and non-success statuses are
 * logged for operators and raised as RipeAtlasMeasurementFailedException, or as its daily-quota
 * subclass when the body shows quota exhaustion.
 */
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Ripe;

public sealed class RipeAtlasAnchorClient : IRipeAtlasAnchorClient
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<RipeAtlasAnchorClient> _logger;

    public RipeAtlasAnchorClient(
        IHttpClientFactory httpClientFactory,
        ILogger<RipeAtlasAnchorClient> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<IReadOnlyList<RipeAtlasAnchorRecord>> ListActiveAnchorsAsync(
        RipeAtlasCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);

        var anchors = new List<RipeAtlasAnchorRecord>();
        // A relative path resolved against the BaseAddress set in RipeAtlasHttpClientRegistration;
        // 500 per page keeps down the number of rate-limited round trips.
        var nextUrl = "api/v2/anchors/?page_size=500";

        while (!string.IsNullOrWhiteSpace(nextUrl))
        {
            // Checked once per page, so a cancelled listing stops between pages without waiting
            // for another permit.
            cancellationToken.ThrowIfCancellationRequested();

            using var request = new HttpRequestMessage(HttpMethod.Get, nextUrl);
            // Set on each request rather than on the client, so calls with different credentials
            // can share the same named client.
            request.Headers.Authorization = new AuthenticationHeaderValue("Key", credentials.ApiKey);
            HttpResponseMessage response;
            try
            {
                // Requests from this client pass through RipeAtlasApiRateLimitHandler, so a page
                // may wait before it is sent.
                var client = _httpClientFactory.CreateClient("RipeAtlas.Api");
                response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                // Only HttpRequestException is converted here; cancellation and other exceptions
                // propagate as thrown.
                RipeAtlasOperatorLog.CommunicationFailed(
                    _logger,
                    "RIPE Atlas API could not be reached. Check outbound HTTPS to atlas.ripe.net.");
                throw new RipeAtlasMeasurementFailedException(
                    "RIPE Atlas API could not be reached. Check outbound HTTPS to atlas.ripe.net.");
            }

            if (!response.IsSuccessStatusCode)
            {
                // The error body is read so that API detail and quota text can reach both the log
                // line and the exception.
                var responseBody = await response.Content.ReadAsStringAsync(cancellationToken)
                    .ConfigureAwait(false);
                var operatorDetail = RipeAtlasHttpFailures.MapOperatorMessage(
                    response.StatusCode,
                    responseBody);
                RipeAtlasOperatorLog.HttpRequestFailed(
                    _logger,
                    (int)response.StatusCode,
                    operatorDetail);
                // Yields RipeAtlasDailyQuotaExceededException when the body matches the quota
                // phrases or error code 104; otherwise the exception carries operatorDetail.
                throw RipeAtlasApiErrorParser.CreateMeasurementFailedException(
                    response.StatusCode,
                    responseBody,
                    operatorDetail);
            }

            var json = await response.Content.ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false);
            anchors.AddRange(RipeAtlasJsonParser.ParseAnchorPage(json));
            // A null or whitespace next URL ends the loop; anchors from all pages are kept in the
            // order received.
            nextUrl = RipeAtlasJsonParser.ParseNextPageUrl(json);
        }

        return anchors;
    }
}
