/*
 * Looks up a domain's registration through RDAP when the TLD is RDAP-capable and through WHOIS
 * otherwise, then adjusts the transfer lock for the TLD. The name is normalized once, and both
 * lookups receive the normalized form. Any exception on the RDAP path propagates as it is; it
 * never falls back to WHOIS.
 */
using AlreLio.DomainRegistration.Registry.Rdap;
using AlreLio.DomainRegistration.Registry.Whois;
using Microsoft.Extensions.Logging;

namespace AlreLio.DomainRegistration;

public sealed class RegistryRegistrationLookupService : IRegistryRegistrationLookup
{
    private readonly RdapDomainLookup _rdap;
    private readonly WhoisDomainLookup _whois;
    private readonly ILogger<RegistryRegistrationLookupService> _logger;

    public RegistryRegistrationLookupService(
        IHttpClientFactory httpClientFactory,
        ILogger<RegistryRegistrationLookupService> logger)
        : this(
            new RdapDomainLookup(httpClientFactory, new RdapBootstrap(httpClientFactory, logger), logger),
            new WhoisDomainLookup(logger),
            logger)
    {
    }

    internal RegistryRegistrationLookupService(
        RdapDomainLookup rdap,
        WhoisDomainLookup whois,
        ILogger logger)
    {
        _rdap = rdap;
        _whois = whois;
        // The cast requires the injected logger to be an
        // ILogger<RegistryRegistrationLookupService>; any other ILogger throws
        // InvalidCastException here.
        _logger = (ILogger<RegistryRegistrationLookupService>)logger;
    }

    public async Task<RegistrationLookupResult> LookupAsync(string dnsName, CancellationToken ct = default)
    {
        var normalized = DomainNameHelper.NormalizeDnsName(dnsName);
        var tld = DomainNameHelper.ExtractTld(normalized);
        if (string.IsNullOrWhiteSpace(tld))
        {
            // A name without a TLD is reported as a lookup failure that wraps an
            // ArgumentException, not as an argument error.
            throw new RegistrationLookupFailedException(new ArgumentException("The domain name is not valid for registration lookup."));
        }

        if (await _rdap.IsTldSupportedAsync(tld, ct).ConfigureAwait(false))
        {
            try
            {
                var rdapResult = await _rdap.LookupAsync(normalized, ct).ConfigureAwait(false);
                return TransferLockPolicy.ApplyToResult(tld, rdapResult);
            }
            catch (RegistrationLookupNotFoundException)
            {
                throw;
            }
            catch (RegistrationLookupFailedException)
            {
                throw;
            }
        }

        // On the WHOIS path the three registration exceptions pass through as they are. Any other
        // error except cancellation, including one from a raw-query override, is logged and
        // wrapped as a failure.
        try
        {
            var whoisResult = await _whois.LookupAsync(normalized, ct).ConfigureAwait(false);
            return TransferLockPolicy.ApplyToResult(tld, whoisResult);
        }
        catch (RegistrationLookupNotFoundException)
        {
            throw;
        }
        catch (RegistrationLookupUnsupportedTldException)
        {
            throw;
        }
        catch (RegistrationLookupFailedException)
        {
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "WHOIS lookup failed for {DNSName}.", normalized);
            throw new RegistrationLookupFailedException(ex);
        }
    }
}
