/*
 * Submits IPv4 ping measurements to the RIPE Atlas REST API, then polls each one until it
 * completes, enough probes report, or a wait limit passes, and hands the results to caller
 * callbacks. SubmitAsync posts the measurement definition. WaitForCompletionAsync polls the status
 * and latest results with a growing delay, sends a stop request once the results are enough, and
 * fills gaps in probe location data by looking up individual probes. Every request uses the named
 * client "RipeAtlas.Api" and carries the API key header. SendAsync logs transport errors and
 * non-success statuses and then throws, while the stop request only logs its failures.
 */
namespace AlreLio.Atlas.Ripe;

using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

/// <summary>
/// Holds no per-measurement state, only the injected factory and logger, and each request creates
/// its own HttpClient from the factory.
/// </summary>
public sealed class RipeAtlasMeasurementClient : IRipeAtlasMeasurementClient
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<RipeAtlasMeasurementClient> _logger;

    public RipeAtlasMeasurementClient(
        IHttpClientFactory httpClientFactory,
        ILogger<RipeAtlasMeasurementClient> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Builds the create payload from the command, posts it, and returns the measurement id parsed
    /// from the response body. A non-success response throws from SendAsync before any parsing or
    /// logging happens.
    /// </summary>
    public async Task<RipeAtlasMeasurementSubmission> SubmitAsync(
        RipeAtlasMeasurementCommand command,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The target is checked before any request is built, so if the policy rejects it nothing
        // is sent.
        RipeAtlasTargetIpv4Policy.EnsurePublicRoutable(command.TargetIpv4);

        // Maps the selection kind to the API's probe source type; any kind other than Countries or
        // Probes, Area included, is sent as "area".
        var probeType = command.ProbeSelectionKind switch
        {
            RipeAtlasProbeSelectionKind.Countries => "countries",
            RipeAtlasProbeSelectionKind.Probes => "probes",
            _ => "area"
        };

        // This anonymous object is serialized with default System.Text.Json options, so property
        // names go out exactly as written, snake_case included. Each request carries one
        // definition and one probe selection, and af = 4 selects the IPv4 address family.
        var payload = new
        {
            definitions = new[]
            {
                new
                {
                    target = command.TargetIpv4,
                    description = command.Description,
                    type = "ping",
                    af = 4,
                    packets = command.PacketsPerProbe,
                    is_public = command.IsPublic,
                    is_oneoff = command.IsOneOff
                }
            },
            probes = new[] { BuildProbeSelectionPayload(command, probeType) }
        };

        var json = JsonSerializer.Serialize(payload);
        // The path is relative, so it depends on the named client having a base address.
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/v2/measurements/")
        {
            Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json")
        };
        // The key is set on each request rather than on the client, because credentials travel
        // with each command.
        ApplyApiKey(request, command.Credentials);

        var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var msmId = RipeAtlasJsonParser.ParseCreateMeasurementId(body);

        RipeAtlasOperatorLog.MeasurementSubmitted(
            _logger,
            msmId,
            command.TargetIpv4,
            command.RequestedProbeCount);

        // SubmittedAtUtc is the local clock after the response was read, not a time reported by
        // the API.
        return new RipeAtlasMeasurementSubmission
        {
            MsmId = msmId,
            SubmittedAtUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Polls measurement msmId until it completes, enough probes report, or MaxWait passes, then
    /// enriches the latest results and calls onComplete once. onSamplesAvailable, when given,
    /// receives unenriched samples right after the stop request. The method throws
    /// RipeAtlasMeasurementFailedException when nothing usable exists at the deadline or when the
    /// final sample list is empty. A failed status request ends the wait at once.
    /// </summary>
    public async Task WaitForCompletionAsync(
        RipeAtlasCredentials credentials,
        int msmId,
        string targetIpv4,
        RipeAtlasMeasurementCompletedCallback onComplete,
        RipeAtlasMeasurementPollOptions? pollOptions = null,
        RipeAtlasMeasurementSamplesAvailableCallback? onSamplesAvailable = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(onComplete);
        // Zero and negative ids are rejected before any request is sent.
        if (msmId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(msmId));
        }

        if (string.IsNullOrWhiteSpace(targetIpv4))
        {
            throw new ArgumentException("Target IPv4 is required.", nameof(targetIpv4));
        }

        RipeAtlasTargetIpv4Policy.EnsurePublicRoutable(targetIpv4);

        var options = pollOptions ?? new RipeAtlasMeasurementPollOptions();
        // The deadline is fixed once and is only checked between rounds, so request time and
        // delays all count against it; with the default of 5 minutes, polls start at about 0 s, 15
        // s, 37.5 s, 67.5 s and so on, plus request time.
        var deadline = DateTime.UtcNow + options.MaxWait;
        var interval = options.InitialPollInterval;
        // This count starts at 1 and only rises, so a later status without probe fields cannot
        // lower the count that completion is judged against.
        var requestedProbeCount = 1;
        // Set only when a result set was accepted, either as enough or, at the deadline, as
        // partial; it decides whether reaching the wait limit ends in a throw.
        var hasEnoughProbeResults = false;
        // Keeps the accepted latest-results JSON so the final parse reuses it instead of fetching
        // again.
        string? sufficientResultsLatestJson = null;

        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The status read goes through SendAsync and throws on failure; only the
            // latest-results read below tolerates failures.
            var statusJson = await GetMeasurementStatusAsync(credentials, msmId, cancellationToken).ConfigureAwait(false);
            requestedProbeCount = Math.Max(requestedProbeCount, ReadRequestedProbeCount(statusJson));

            // A complete measurement leaves the loop here without reading latest results; those
            // are fetched again after the loop.
            if (RipeAtlasJsonParser.IsMeasurementComplete(statusJson, requestedProbeCount))
            {
                break;
            }

            // Null means the latest-results request failed, which only skips the sufficiency check
            // for this round.
            var latestJson = await TryGetLatestResultsAsync(credentials, msmId, cancellationToken).ConfigureAwait(false);
            if (latestJson is not null
                && RipeAtlasJsonParser.HasEnoughOneOffProbeResults(statusJson, latestJson))
            {
                hasEnoughProbeResults = true;
                sufficientResultsLatestJson = latestJson;

                // The stop request goes out before the samples callback, so the callback runs
                // after the measurement has been asked to stop. Stop failures are only logged.
                await TryStopMeasurementAfterSufficientResultsAsync(
                        credentials,
                        msmId,
                        targetIpv4,
                        statusJson,
                        latestJson,
                        cancellationToken)
                    .ConfigureAwait(false);

                await NotifySamplesAvailableIfNeededAsync(
                        onSamplesAvailable,
                        msmId,
                        targetIpv4,
                        latestJson,
                        cancellationToken)
                    .ConfigureAwait(false);
                break;
            }

            // Task.Delay throws when the token is cancelled, so cancellation also ends the wait
            // here.
            await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
            // The delay grows by half each round up to MaxPollInterval. With the defaults, 15 s
            // becomes 22.5 s, then min(33.75, 30) = 30 s, and stays at 30 s. An interval already
            // at or above the cap is set to the cap.
            interval = interval < options.MaxPollInterval
                ? TimeSpan.FromMilliseconds(
                    Math.Min(
                        interval.TotalMilliseconds * 1.5,
                        options.MaxPollInterval.TotalMilliseconds))
                : options.MaxPollInterval;
        }

        // Some probes may be offline; after the wait limit, use whatever probes reported us.
        if (!hasEnoughProbeResults && DateTime.UtcNow >= deadline)
        {
            // This extra read after the deadline picks up results that arrived during the last
            // delay. The status read here still throws on failure, while the latest read is
            // tolerated.
            var finalStatusJson = await GetMeasurementStatusAsync(credentials, msmId, cancellationToken).ConfigureAwait(false);
            var finalLatestJson = await TryGetLatestResultsAsync(credentials, msmId, cancellationToken).ConfigureAwait(false);

            if (finalLatestJson is not null
                && RipeAtlasJsonParser.HasEnoughOneOffProbeResults(finalStatusJson, finalLatestJson))
            {
                hasEnoughProbeResults = true;
                sufficientResultsLatestJson = finalLatestJson;

                await TryStopMeasurementAfterSufficientResultsAsync(
                        credentials,
                        msmId,
                        targetIpv4,
                        finalStatusJson,
                        finalLatestJson,
                        cancellationToken)
                    .ConfigureAwait(false);

                await NotifySamplesAvailableIfNeededAsync(
                        onSamplesAvailable,
                        msmId,
                        targetIpv4,
                        finalLatestJson,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            else if (finalLatestJson is not null
                     && RipeAtlasJsonParser.CountDistinctSuccessfulProbes(finalLatestJson) > 0)
            {
                // The partial path accepts the results when at least one distinct probe succeeded.
                // For example, 3 of 25 scheduled probes answering gives a result instead of a
                // failure.
                hasEnoughProbeResults = true;
                sufficientResultsLatestJson = finalLatestJson;

                // Both counts are read only for the partial-results log line written after the
                // callback.
                var probesScheduled = RipeAtlasJsonParser.ReadProbesScheduled(finalStatusJson);
                var successfulProbeCount = RipeAtlasJsonParser.CountDistinctSuccessfulProbes(finalLatestJson);

                await TryStopMeasurementAfterSufficientResultsAsync(
                        credentials,
                        msmId,
                        targetIpv4,
                        finalStatusJson,
                        finalLatestJson,
                        cancellationToken)
                    .ConfigureAwait(false);

                await NotifySamplesAvailableIfNeededAsync(
                        onSamplesAvailable,
                        msmId,
                        targetIpv4,
                        finalLatestJson,
                        cancellationToken)
                    .ConfigureAwait(false);

                RipeAtlasOperatorLog.MeasurementCompletedWithPartialResultsAtWaitLimit(
                    _logger,
                    msmId,
                    targetIpv4.Trim(),
                    successfulProbeCount,
                    probesScheduled);
            }
        }

        // This block runs only when neither enough results nor any successful probe existed at the
        // deadline. It reads status and results again, asks the API to stop the measurement, then
        // logs and throws.
        if (!hasEnoughProbeResults && DateTime.UtcNow >= deadline)
        {
            var finalStatusJson = await GetMeasurementStatusAsync(credentials, msmId, cancellationToken).ConfigureAwait(false);
            var finalLatestJson = await TryGetLatestResultsAsync(credentials, msmId, cancellationToken).ConfigureAwait(false);
            // Falls back to an empty JSON array when the latest read failed.
            await TryStopMeasurementAfterSufficientResultsAsync(
                    credentials,
                    msmId,
                    targetIpv4,
                    finalStatusJson,
                    finalLatestJson ?? "[]",
                    cancellationToken)
                .ConfigureAwait(false);

            var message = $"RIPE Atlas measurement {msmId} for target {targetIpv4.Trim()} did not complete before the wait limit.";
            RipeAtlasOperatorLog.CommunicationFailed(_logger, message);
            throw new RipeAtlasMeasurementFailedException(message);
        }

        // Reuses the accepted results when there are any. Otherwise, as after a completed
        // measurement, it fetches latest results, and this fetch throws on failure instead of
        // returning null.
        var latestJsonForParse = sufficientResultsLatestJson
                                 ?? await GetLatestResultsAsync(credentials, msmId, cancellationToken).ConfigureAwait(false)
                                 ?? "[]";

        // Probe lookups are always enabled on this path, so onComplete gets enriched samples.
        var samples = await EnrichProbeSamplesAsync(credentials, latestJsonForParse, enrichMissingProbeDetails: true, cancellationToken)
            .ConfigureAwait(false);

        // An empty list counts as a failure, so onComplete is never called with an empty Samples
        // list.
        if (samples.Count == 0)
        {
            var message = $"RIPE Atlas measurement {msmId} for target {targetIpv4.Trim()} completed without probe results.";
            RipeAtlasOperatorLog.CommunicationFailed(_logger, message);
            throw new RipeAtlasMeasurementFailedException(message);
        }

        // CompletedAtUtc is the time this object is built, not a time taken from the API.
        var result = new RipeAtlasPingMeasurementResult
        {
            MsmId = msmId,
            TargetIpv4 = targetIpv4.Trim(),
            CompletedAtUtc = DateTime.UtcNow,
            Samples = samples
        };

        // The callback is awaited, so exceptions it throws propagate to the caller of this method.
        await onComplete(result, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs SubmitAsync, then WaitForCompletionAsync with the command's credentials and its already
    /// trimmed target; a failed submit throws before any polling.
    /// </summary>
    public async Task SubmitAndNotifyAsync(
        RipeAtlasMeasurementCommand command,
        RipeAtlasMeasurementCompletedCallback onComplete,
        RipeAtlasMeasurementPollOptions? pollOptions = null,
        RipeAtlasMeasurementSamplesAvailableCallback? onSamplesAvailable = null,
        CancellationToken cancellationToken = default)
    {
        var submission = await SubmitAsync(command, cancellationToken).ConfigureAwait(false);
        await WaitForCompletionAsync(
                command.Credentials,
                submission.MsmId,
                command.TargetIpv4,
                onComplete,
                pollOptions,
                onSamplesAvailable,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Calls the optional callback with samples parsed directly from latestJson, without probe
    /// lookups. It does nothing when there is no callback, no JSON, or no parsed samples.
    /// </summary>
    private static async Task NotifySamplesAvailableIfNeededAsync(
        RipeAtlasMeasurementSamplesAvailableCallback? onSamplesAvailable,
        int msmId,
        string targetIpv4,
        string? latestJson,
        CancellationToken cancellationToken)
    {
        if (onSamplesAvailable is null || latestJson is null)
        {
            return;
        }

        var samples = RipeAtlasJsonParser.ParseLatestPingResults(latestJson);
        if (samples.Count == 0)
        {
            return;
        }

        await onSamplesAvailable(
                new RipeAtlasPingMeasurementResult
                {
                    MsmId = msmId,
                    TargetIpv4 = targetIpv4.Trim(),
                    CompletedAtUtc = DateTime.UtcNow,
                    Samples = samples
                },
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the current latest results for a measurement id once, with no polling or stop request.
    /// The samples are enriched unless options turn enrichment off, and enrichment is on when
    /// options is null. Request failures throw.
    /// </summary>
    public async Task<IReadOnlyList<RipeAtlasProbePingSample>> ListLatestPingSamplesAsync(
        RipeAtlasCredentials credentials,
        int msmId,
        RipeAtlasLatestSamplesOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        if (msmId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(msmId));
        }

        var enrichMissingProbeDetails = options?.EnrichMissingProbeDetails ?? true;
        var latestJson = await GetLatestResultsAsync(credentials, msmId, cancellationToken).ConfigureAwait(false)
                         ?? "[]";
        return await EnrichProbeSamplesAsync(credentials, latestJson, enrichMissingProbeDetails, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Sends DELETE for the measurement unless its status already shows completion, then logs the
    /// outcome. HTTP failures, error statuses and client timeouts are logged as warnings rather
    /// than thrown, so callers go on to deliver results. Cancellation through the caller's token
    /// still propagates.
    /// </summary>
    private async Task TryStopMeasurementAfterSufficientResultsAsync(
        RipeAtlasCredentials credentials,
        int msmId,
        string targetIpv4,
        string statusJson,
        string latestJson,
        CancellationToken cancellationToken)
    {
        // A required count of 1 makes this ask only whether the status itself shows completion; a
        // completed measurement needs no stop request.
        if (RipeAtlasJsonParser.IsMeasurementComplete(statusJson, 1))
        {
            return;
        }

        // Both counts are read before the request and used only in the success log line.
        var probesScheduled = RipeAtlasJsonParser.ReadProbesScheduled(statusJson);
        var reportingProbeCount = RipeAtlasJsonParser.CountDistinctReportingProbes(latestJson);

        using var request = new HttpRequestMessage(HttpMethod.Delete, $"api/v2/measurements/{msmId}/");
        ApplyApiKey(request, credentials);

        // This calls the client directly instead of SendAsync, so a non-success status is handled
        // here rather than turned into an exception.
        var client = _httpClientFactory.CreateClient("RipeAtlas.Api");

        try
        {
            var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);

            // A 404 counts as stopped, because the measurement no longer exists.
            if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound)
            {
                RipeAtlasOperatorLog.MeasurementStoppedAfterSufficientResults(
                    _logger,
                    msmId,
                    targetIpv4.Trim(),
                    reportingProbeCount,
                    probesScheduled);
                return;
            }

            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var operatorMessage = RipeAtlasHttpFailures.MapOperatorMessage(response.StatusCode, responseBody);
            RipeAtlasOperatorLog.MeasurementStopRequestFailed(_logger, msmId, operatorMessage);
        }
        catch (HttpRequestException)
        {
            RipeAtlasOperatorLog.MeasurementStopRequestFailed(
                _logger,
                msmId,
                "RIPE Atlas API could not be reached while stopping the measurement.");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            RipeAtlasOperatorLog.MeasurementStopRequestFailed(
                _logger,
                msmId,
                "RIPE Atlas API did not respond in time while stopping the measurement.");
        }
    }

    /// <summary>
    /// Returns the raw status JSON and throws through SendAsync on any failure.
    /// </summary>
    private async Task<string> GetMeasurementStatusAsync(
        RipeAtlasCredentials credentials,
        int msmId,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"api/v2/measurements/{msmId}/");
        ApplyApiKey(request, credentials);
        var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns a RipeAtlasMeasurementFailedException from the latest-results request into null; other
    /// exceptions, such as cancellation, propagate.
    /// </summary>
    private async Task<string?> TryGetLatestResultsAsync(
        RipeAtlasCredentials credentials,
        int msmId,
        CancellationToken cancellationToken)
    {
        try
        {
            return await GetLatestResultsAsync(credentials, msmId, cancellationToken).ConfigureAwait(false);
        }
        catch (RipeAtlasMeasurementFailedException)
        {
            return null;
        }
    }

    private async Task<string> GetLatestResultsAsync(
        RipeAtlasCredentials credentials,
        int msmId,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"api/v2/measurements/{msmId}/latest/");
        ApplyApiKey(request, credentials);
        var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Parses the latest results and, when enrichment is on, looks up each probe whose sample lacks
    /// coordinates or a country. It then returns new samples with those gaps filled. When
    /// enrichment is off, or nothing parsed, it returns the parsed list unchanged.
    /// </summary>
    private async Task<IReadOnlyList<RipeAtlasProbePingSample>> EnrichProbeSamplesAsync(
        RipeAtlasCredentials credentials,
        string latestJson,
        bool enrichMissingProbeDetails,
        CancellationToken cancellationToken)
    {
        var parsed = RipeAtlasJsonParser.ParseLatestPingResults(latestJson);
        if (!enrichMissingProbeDetails || parsed.Count == 0)
        {
            return parsed;
        }

        // Ids are made distinct, so a probe that appears in several samples is looked up only
        // once.
        var probeIdsNeedingDetails = parsed
            .Where(sample => sample.Latitude is null || sample.Longitude is null || string.IsNullOrWhiteSpace(sample.CountryCode))
            .Select(sample => sample.ProbeId)
            .Distinct()
            .ToList();

        // A concurrent dictionary is used because the lookups below write to it from parallel
        // tasks; a null value records a failed lookup.
        var probeCache = new System.Collections.Concurrent.ConcurrentDictionary<int, RipeAtlasProbeRecord?>();
        if (probeIdsNeedingDetails.Count > 0)
        {
            // At most 8 lookups run at once. For example, 20 ids are fetched 8 at a time while the
            // rest wait on the gate.
            using var gate = new SemaphoreSlim(8);
            await Task.WhenAll(
                    probeIdsNeedingDetails.Select(async probeId =>
                    {
                        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                        try
                        {
                            probeCache[probeId] = await FetchProbeDetailsAsync(credentials, probeId, cancellationToken)
                                .ConfigureAwait(false);
                        }
                        finally
                        {
                            // Releasing in finally frees the slot even when a lookup throws, such
                            // as on cancellation, which then surfaces from WhenAll.
                            gate.Release();
                        }
                    }))
                .ConfigureAwait(false);
        }

        var enriched = new List<RipeAtlasProbePingSample>(parsed.Count);
        foreach (var sample in parsed)
        {
            var latitude = sample.Latitude;
            var longitude = sample.Longitude;
            var countryCode = sample.CountryCode;
            var hostname = sample.Hostname;
            var ipv4 = sample.Ipv4;
            var city = sample.City;

            // Only samples missing coordinates or country use the looked-up record, and each field
            // is then filled only where the sample's own value is null. A probe with no record, or
            // a null record from a failed lookup, keeps its parsed fields.
            if (latitude is null || longitude is null || string.IsNullOrWhiteSpace(countryCode))
            {
                if (probeCache.TryGetValue(sample.ProbeId, out var details) && details is not null)
                {
                    latitude ??= details.Latitude;
                    longitude ??= details.Longitude;
                    countryCode ??= details.CountryCode;
                    hostname ??= details.Hostname;
                    ipv4 ??= details.Ipv4;
                    city ??= details.City;
                }
            }

            // RTT and success always come from the parsed sample; only the descriptive probe
            // fields can change.
            enriched.Add(new RipeAtlasProbePingSample
            {
                ProbeId = sample.ProbeId,
                Latitude = latitude,
                Longitude = longitude,
                CountryCode = countryCode,
                Hostname = hostname,
                Ipv4 = ipv4,
                City = city,
                RttMs = sample.RttMs,
                Success = sample.Success
            });
        }

        return enriched;
    }

    /// <summary>
    /// Returns the parsed probe record, or null after logging when the request fails with
    /// RipeAtlasMeasurementFailedException, so one failed lookup does not fail the whole
    /// enrichment.
    /// </summary>
    private async Task<RipeAtlasProbeRecord?> FetchProbeDetailsAsync(
        RipeAtlasCredentials credentials,
        int probeId,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"api/v2/probes/{probeId}/");
        ApplyApiKey(request, credentials);

        try
        {
            var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return RipeAtlasJsonParser.ParseProbeDetails(body);
        }
        catch (RipeAtlasMeasurementFailedException exception)
        {
            RipeAtlasOperatorLog.CommunicationFailed(
                _logger,
                $"RIPE Atlas probe {probeId} detail lookup failed: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// Shared send path that returns the response only for success statuses. An unreachable API is
    /// logged and rethrown as RipeAtlasMeasurementFailedException. An error status has its body
    /// mapped to an operator message, is logged with the numeric code, and ends in the exception
    /// that RipeAtlasApiErrorParser builds. Client timeouts surface as cancellation exceptions,
    /// which are not caught here.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // The name selects the client configuration registered with the factory.
        var client = _httpClientFactory.CreateClient("RipeAtlas.Api");

        HttpResponseMessage response;
        try
        {
            response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            RipeAtlasOperatorLog.CommunicationFailed(
                _logger,
                "RIPE Atlas API could not be reached. Check outbound HTTPS to atlas.ripe.net.");
            throw new RipeAtlasMeasurementFailedException(
                "RIPE Atlas API could not be reached. Check outbound HTTPS to atlas.ripe.net.");
        }

        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var operatorMessage = RipeAtlasHttpFailures.MapOperatorMessage(response.StatusCode, body);
        RipeAtlasOperatorLog.HttpRequestFailed(
            _logger,
            (int)response.StatusCode,
            operatorMessage);

        throw RipeAtlasApiErrorParser.CreateMeasurementFailedException(
            response.StatusCode,
            body,
            operatorMessage);
    }

    /// <summary>
    /// Returns object because the two anonymous shapes differ; System.Text.Json serializes
    /// object-typed values by their runtime type, so each shape's fields appear. assign_all is
    /// added only for country selection with CountrySpread set; other kinds ignore CountrySpread.
    /// </summary>
    private static object BuildProbeSelectionPayload(
        RipeAtlasMeasurementCommand command,
        string probeType)
    {
        if (command.CountrySpread
            && command.ProbeSelectionKind == RipeAtlasProbeSelectionKind.Countries)
        {
            return new
            {
                type = probeType,
                value = command.ProbeSelectionValue,
                requested = command.RequestedProbeCount,
                assign_all = true
            };
        }

        return new
        {
            type = probeType,
            value = command.ProbeSelectionValue,
            requested = command.RequestedProbeCount
        };
    }

    /// <summary>
    /// Produces the header "Authorization: Key" followed by the credential's key.
    /// </summary>
    private static void ApplyApiKey(HttpRequestMessage request, RipeAtlasCredentials credentials)
    {
        request.Headers.Authorization =
            new AuthenticationHeaderValue("Key", credentials.ApiKey);
    }

    /// <summary>
    /// Reads probes_requested and falls back to probes_count, clamping the result to at least 1.
    /// For example, probes_requested 0 gives 1, probes_count 40 with no probes_requested gives 40,
    /// and neither field, or non-number values, gives 1.
    /// </summary>
    private static int ReadRequestedProbeCount(string statusJson)
    {
        using var document = JsonDocument.Parse(statusJson);
        if (document.RootElement.TryGetProperty("probes_requested", out var requestedElement)
            && requestedElement.ValueKind == JsonValueKind.Number)
        {
            return Math.Max(1, requestedElement.GetInt32());
        }

        if (document.RootElement.TryGetProperty("probes_count", out var countElement)
            && countElement.ValueKind == JsonValueKind.Number)
        {
            return Math.Max(1, countElement.GetInt32());
        }

        return 1;
    }
}
