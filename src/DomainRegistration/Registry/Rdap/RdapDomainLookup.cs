/*
 * Looks up a domain's registration data over RDAP. The TLD chooses the base URLs from
 * RdapBootstrap, and each base URL is tried in order until one yields a parsed document. When the
 * parsed contacts still call for it, the lookup follows related RDAP links and merges the data
 * they return. A 404 from a base URL ends the lookup at once with a not-found exception. Other
 * failures, including HTTP timeouts not caused by the caller's token, move on to the next URL; if
 * every URL fails, the last error is wrapped in RegistrationLookupFailedException. Cancellation
 * through the caller's token always propagates.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace AlreLio.DomainRegistration.Registry.Rdap;

internal sealed class RdapDomainLookup
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly RdapBootstrap _bootstrap;
    private readonly ILogger _logger;

    public RdapDomainLookup(
        IHttpClientFactory httpClientFactory,
        RdapBootstrap bootstrap,
        ILogger logger)
    {
        _httpClientFactory = httpClientFactory;
        _bootstrap = bootstrap;
        _logger = logger;
    }

    public async Task<bool> IsTldSupportedAsync(string tld, CancellationToken ct)
    {
        var servers = await _bootstrap.GetServersAsync(ct).ConfigureAwait(false);
        // Relies on the bootstrap map's case-insensitive comparer, so the TLD's casing does not
        // matter.
        return servers.TryGetValue(tld, out var urls) && urls.Length > 0;
    }

    public async Task<RegistrationLookupResult> LookupAsync(string normalizedDnsName, CancellationToken ct)
    {
        var tld = DomainNameHelper.ExtractTld(normalizedDnsName);
        var servers = await _bootstrap.GetServersAsync(ct).ConfigureAwait(false);
        // Thrown before any HTTP request, and it is never wrapped as a lookup failure.
        if (!servers.TryGetValue(tld, out var baseUrls) || baseUrls.Length == 0)
        {
            throw new RegistrationLookupUnsupportedTldException();
        }

        var client = _httpClientFactory.CreateClient("DomainRegistration.Rdap");
        Exception? lastError = null;

        foreach (var baseUrl in baseUrls)
        {
            ct.ThrowIfCancellationRequested();
            // TrimEnd avoids a double slash: a base ending in "rdap/" with "example.com" gives
            // ".../rdap/domain/example.com".
            var url = $"{baseUrl.TrimEnd('/')}/domain/{Uri.EscapeDataString(normalizedDnsName)}";
            try
            {
                using var doc = await FetchRdapDocumentAsync(client, url, ct).ConfigureAwait(false);
                var result = RdapDomainParser.ParseDomain(doc.RootElement);
                if (RdapDomainParser.ShouldFetchRelatedContacts(result.Contacts))
                {
                    // Runs inside the same try block, so an unexpected throw while enriching
                    // counts as this base URL failing and moves on to the next one.
                    result = await EnrichFromRelatedRdapAsync(client, doc.RootElement, result, ct).ConfigureAwait(false);
                }
                return result;
            }
            catch (RegistrationLookupNotFoundException)
            {
                // A 404 from a registry server is final; the remaining base URLs are not tried.
                throw;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Only the most recent failure is kept, and it becomes the inner exception if
                // every URL fails.
                lastError = ex;
                _logger.LogDebug(ex, "RDAP lookup failed for {DNSName} via {BaseUrl}.", normalizedDnsName, baseUrl);
            }
        }

        throw new RegistrationLookupFailedException(lastError ?? new InvalidOperationException("RDAP lookup failed."));
    }

    private async Task<RegistrationLookupResult> EnrichFromRelatedRdapAsync(
        HttpClient client,
        JsonElement registryRoot,
        RegistrationLookupResult registryResult,
        CancellationToken ct)
    {
        // Related links are walked in order, and each merge builds on the accumulated result. The
        // walk stops at the first merge whose contacts no longer need enrichment; otherwise the
        // last merged result is returned.
        foreach (var relatedUrl in RdapDomainParser.FindRelatedRdapDomainUrls(registryRoot))
        {
            ct.ThrowIfCancellationRequested();
            var merged = await TryFetchAndMergeRelatedRdapAsync(client, relatedUrl, registryResult, ct).ConfigureAwait(false);
            if (merged is null)
            {
                continue;
            }

            if (!RdapDomainParser.ShouldFetchRelatedContacts(merged.Contacts))
            {
                return merged;
            }

            registryResult = merged;
        }

        return registryResult;
    }

    private async Task<RegistrationLookupResult?> TryFetchAndMergeRelatedRdapAsync(
        HttpClient client,
        string relatedUrl,
        RegistrationLookupResult registryResult,
        CancellationToken ct)
    {
        // Two attempts per link with a 500 ms pause before the second. A 404 here is caught like
        // any other error, so it only ends this link, not the lookup.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            if (attempt > 0)
            {
                await Task.Delay(500, ct).ConfigureAwait(false);
            }

            try
            {
                using var doc = await FetchRdapDocumentAsync(client, relatedUrl, ct).ConfigureAwait(false);
                var registrar = RdapDomainParser.ParseDomain(doc.RootElement);
                // The registry result is passed first and the related registrar result second.
                return RdapDomainParser.MergeLookupResults(registryResult, registrar);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _logger.LogDebug(ex, "Related RDAP lookup failed for {RelatedUrl} (attempt {Attempt}).", relatedUrl, attempt + 1);
            }
        }

        // Null tells the caller that both attempts failed, so it keeps its current result.
        return null;
    }

    private static async Task<JsonDocument> FetchRdapDocumentAsync(
        HttpClient client,
        string url,
        CancellationToken ct)
    {
        using var response = await client.GetAsync(url, ct).ConfigureAwait(false);
        // 404 is mapped before EnsureSuccessStatusCode so callers can tell "no such domain" apart
        // from other HTTP errors.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            throw new RegistrationLookupNotFoundException();
        }

        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // The stream is fully parsed before the response is disposed; the caller owns the returned
        // document and must dispose it.
        return await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
    }
}
