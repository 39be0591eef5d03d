/*
 * Runs a WHOIS query for one domain and turns the raw reply into a RegistrationLookupResult or a
 * typed exception. Replies are first screened as unsupported and then routed to a per-TLD parser.
 * The text is checked for not-found wording only when parsing yields nothing useful.
 */
using AlreLio.DomainRegistration;
using AlreLio.DomainRegistration.Registry;
using AlreLio.DomainRegistration.Registry.Whois;
using AlreLio.DomainRegistration.Registry.Whois.Parsers;
using global::Whois.NET;
using Microsoft.Extensions.Logging;

namespace AlreLio.DomainRegistration.Registry.Whois;

internal sealed class WhoisDomainLookup
{
    private readonly WhoisParserRouter _parserRouter;
    private readonly ILogger _logger;
    private readonly Func<string, CancellationToken, Task<string>>? _rawQueryOverride;

    public WhoisDomainLookup(
        ILogger logger,
        Func<string, CancellationToken, Task<string>>? rawQueryOverride = null)
    {
        _parserRouter = new WhoisParserRouter();
        _logger = logger;
        _rawQueryOverride = rawQueryOverride;
    }

    public async Task<RegistrationLookupResult> LookupAsync(string normalizedDnsName, CancellationToken ct)
    {
        var raw = await QueryRawAsync(normalizedDnsName, ct).ConfigureAwait(false);
        // An empty reply counts as unsupported here, so it never reaches the parsers.
        if (WhoisUnsupportedDetector.IsUnsupportedRegistryResponse(raw))
        {
            throw new RegistrationLookupUnsupportedTldException();
        }

        var tld = DomainNameHelper.ExtractTld(normalizedDnsName);

        var parsed = _parserRouter.Parse(tld, raw);
        if (parsed.HasUsefulData())
        {
            return new RegistrationLookupResult(
                parsed.RegistrarName,
                parsed.ExpiresAtUtc,
                parsed.TransferLockKind,
                ContactNormalizer.NormalizeContacts(parsed.Contacts));
        }

        // Parsed data takes priority: a reply containing "not found" that still yields a
        // registrar, an expiry or a contact is returned as a result.
        if (WhoisNotFoundDetector.IsDomainNotFound(raw, normalizedDnsName))
        {
            throw new RegistrationLookupNotFoundException();
        }

        // Text that neither parses nor reads as not-found ends up as unsupported, not as a lookup
        // failure.
        throw new RegistrationLookupUnsupportedTldException();
    }

    private async Task<string> QueryRawAsync(string normalizedDnsName, CancellationToken ct)
    {
        // The override call sits outside the try block, so its exceptions are not wrapped here.
        if (_rawQueryOverride is not null)
        {
            return await _rawQueryOverride(normalizedDnsName, ct).ConfigureAwait(false);
        }

        // Cancellation escapes the filter below unchanged. Any other client error is logged at
        // debug level and wrapped as RegistrationLookupFailedException.
        try
        {
            var response = await WhoisClient.QueryAsync(normalizedDnsName, new WhoisQueryOptions
            {
                Timeout = 15000,
                Retries = 1
            }, ct).ConfigureAwait(false);

            // A null Raw becomes an empty string, which LookupAsync then treats as unsupported.
            return response.Raw ?? string.Empty;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "WHOIS query failed for {DNSName}.", normalizedDnsName);
            throw new RegistrationLookupFailedException(ex);
        }
    }
}
