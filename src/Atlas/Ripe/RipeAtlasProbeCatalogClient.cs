/*
 * Pages through the RIPE Atlas probe catalogue at 500 probes per request and keeps only probes
 * whose country code is in the filter. ListConnectedProbesAsync stops once maxCount probes have
 * been collected, while ListAllConnectedProbesAsync follows every next-page link. Both send their
 * requests through SendCatalogueRequestAsync, which turns an unreachable API into
 * RipeAtlasMeasurementFailedException, and use BuildCatalogueFailureAsync to log and build the
 * exception for non-success responses.
 */
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Ripe;

public sealed class RipeAtlasProbeCatalogClient : IRipeAtlasProbeCatalogClient
{
    /// <summary>
    /// A client is created for each request under the RipeAtlasHttpClients.Api name, so the
    /// relative page paths depend on how that named client is configured.
    /// </summary>
    private readonly IHttpClientFactory httpClientFactory;
    private readonly ILogger<RipeAtlasProbeCatalogClient> logger;

    public RipeAtlasProbeCatalogClient(
        IHttpClientFactory httpClientFactory,
        ILogger<RipeAtlasProbeCatalogClient> logger)
    {
        this.httpClientFactory = httpClientFactory;
        this.logger = logger;
    }

    /// <summary>
    /// Returns at most maxCount matching probes in catalogue order, and a null or empty
    /// countryFilter keeps every probe. For example, with maxCount 3 and a first page holding 5
    /// matching probes, three are added, the inner loop breaks, nextRelative becomes null and no
    /// second request is made.
    /// </summary>
    public async Task<IReadOnlyList<RipeAtlasProbeRecord>> ListConnectedProbesAsync(
        RipeAtlasCredentials credentials,
        IReadOnlySet<string> countryFilter,
        int maxCount,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        // Without this check the while condition would be false at once and an empty list would be
        // returned silently.
        if (maxCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxCount));
        }

        var probes = new List<RipeAtlasProbeRecord>();
        // Each later iteration replaces this with the next-page link parsed from the response
        // body, and a null or blank link ends the loop.
        var nextRelative = "api/v2/probes/?status=1&page_size=500";

        while (!string.IsNullOrWhiteSpace(nextRelative) && probes.Count < maxCount)
        {
            cancellationToken.ThrowIfCancellationRequested();

            using var request = new HttpRequestMessage(HttpMethod.Get, nextRelative);
            // Each page is a new request message, so the key has to be set again with the Key
            // scheme every time.
            request.Headers.Authorization = new AuthenticationHeaderValue("Key", credentials.ApiKey);

            var response = await SendCatalogueRequestAsync(request, cancellationToken)
                .ConfigureAwait(false);

            // If any page fails, the whole listing fails and the probes already gathered are
            // dropped.
            if (!response.IsSuccessStatusCode)
            {
                throw await BuildCatalogueFailureAsync(response, cancellationToken)
                    .ConfigureAwait(false);
            }

            var content = await response.Content.ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false);
            var pageProbes = RipeAtlasJsonParser.ParseProbePage(content);

            foreach (var probe in pageProbes)
            {
                // When the filter is non-empty, probes without a country code are always dropped.
                // Matching uses the filter set's own comparer, so case sensitivity depends on how
                // the caller built the set.
                if (countryFilter is not null
                    && countryFilter.Count > 0
                    && (probe.CountryCode is null || !countryFilter.Contains(probe.CountryCode)))
                {
                    continue;
                }

                probes.Add(probe);
                // Stopping mid-page keeps the result from going over maxCount when a page has more
                // matches than are still needed.
                if (probes.Count >= maxCount)
                {
                    break;
                }
            }

            nextRelative = probes.Count >= maxCount
                ? null
                : RipeAtlasJsonParser.ParseNextPageUrl(content);
        }

        return probes;
    }

    /// <summary>
    /// Pages and filters the same way as ListConnectedProbesAsync but has no cap, so the number of
    /// requests and the list held in memory both grow with the catalogue.
    /// </summary>
    public async Task<IReadOnlyList<RipeAtlasProbeRecord>> ListAllConnectedProbesAsync(
        RipeAtlasCredentials credentials,
        IReadOnlySet<string> countryFilter,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);

        var probes = new List<RipeAtlasProbeRecord>();
        var nextRelative = "api/v2/probes/?status=1&page_size=500";

        while (!string.IsNullOrWhiteSpace(nextRelative))
        {
            cancellationToken.ThrowIfCancellationRequested();

            using var request = new HttpRequestMessage(HttpMethod.Get, nextRelative);
            request.Headers.Authorization = new AuthenticationHeaderValue("Key", credentials.ApiKey);

            var response = await SendCatalogueRequestAsync(request, cancellationToken)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                throw await BuildCatalogueFailureAsync(response, cancellationToken)
                    .ConfigureAwait(false);
            }

            var content = await response.Content.ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false);
            var pageProbes = RipeAtlasJsonParser.ParseProbePage(content);

            foreach (var probe in pageProbes)
            {
                if (countryFilter is not null
                    && countryFilter.Count > 0
                    && (probe.CountryCode is null || !countryFilter.Contains(probe.CountryCode)))
                {
                    continue;
                }

                probes.Add(probe);
            }

            nextRelative = RipeAtlasJsonParser.ParseNextPageUrl(content);
        }

        return probes;
    }

    /// <summary>
    /// Only HttpRequestException is translated here; cancellation and any other exception from
    /// SendAsync propagate unchanged.
    /// </summary>
    private async Task<HttpResponseMessage> SendCatalogueRequestAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var client = httpClientFactory.CreateClient(RipeAtlasHttpClients.Api);
        try
        {
            return await client.SendAsync(request, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            RipeAtlasOperatorLog.CommunicationFailed(
                logger,
                "RIPE Atlas API could not be reached. Check outbound HTTPS to atlas.ripe.net.");
            throw new RipeAtlasMeasurementFailedException(
                "RIPE Atlas API could not be reached. Check outbound HTTPS to atlas.ripe.net.");
        }
    }

    /// <summary>
    /// Returns the exception instead of throwing it so callers can write throw await. The body is
    /// read once as text and passed, along with the status code, to both the operator-message
    /// mapper and the error parser.
    /// </summary>
    private async Task<RipeAtlasMeasurementFailedException> BuildCatalogueFailureAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        var responseContent = await response.Content.ReadAsStringAsync(cancellationToken)
            .ConfigureAwait(false);
        var operatorMessage = RipeAtlasHttpFailures.MapOperatorMessage(
            response.StatusCode,
            responseContent);
        RipeAtlasOperatorLog.HttpRequestFailed(logger, (int)response.StatusCode, operatorMessage);
        return RipeAtlasApiErrorParser.CreateMeasurementFailedException(
            response.StatusCode,
            responseContent,
            operatorMessage);
    }
}
