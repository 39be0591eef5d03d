/*
 * Wraps three registration lookups (OpenSRS, RDAP and WHOIS) so each yields a
 * RegistrationLookupResult or null instead of throwing, matching the three inputs of
 * RegistrationLookupMerger.Merge. Not-found and unsupported-TLD outcomes become null silently, and
 * other failures become null after a debug log. OperationCanceledException is excluded by the
 * catch filters and propagates. RDAP and WHOIS normalize the name first; the registrar path passes
 * it to OpenSRS as given.
 */
using System.Net.Http;

using AlreLio.DomainRegistration.OpenSrs;
using AlreLio.DomainRegistration.Registry.Rdap;
using AlreLio.DomainRegistration.Registry.Whois;

using Microsoft.Extensions.Logging;

namespace AlreLio.DomainRegistration;

/// <summary>
/// Production implementation of the registration lookup source adapter.
/// </summary>
public sealed class RegistrationLookupSources : IRegistrationLookupSources
{
    private readonly IOpenSrsClient _openSrsClient;
    private readonly RdapDomainLookup _rdap;
    private readonly WhoisDomainLookup _whois;
    private readonly ILogger<RegistrationLookupSources> _logger;

    /// <summary>
    /// Builds the RDAP lookup and its bootstrap from the same HttpClientFactory and logger, then
    /// delegates to the internal constructor.
    /// </summary>
    public RegistrationLookupSources(
        IOpenSrsClient openSrsClient,
        IHttpClientFactory httpClientFactory,
        ILogger<RegistrationLookupSources> logger)
        : this(
            openSrsClient,
            new RdapDomainLookup(
                httpClientFactory,
                new RdapBootstrap(httpClientFactory, logger),
                logger),
            new WhoisDomainLookup(logger),
            logger)
    {
    }

    internal RegistrationLookupSources(
        IOpenSrsClient openSrsClient,
        RdapDomainLookup rdap,
        WhoisDomainLookup whois,
        ILogger logger)
    {
        _openSrsClient = openSrsClient;
        _rdap = rdap;
        _whois = whois;
        _logger = (ILogger<RegistrationLookupSources>)logger;
    }

    public async Task<RegistrationLookupResult?> TryRegistrarLookupAsync(
        OpenSrsCredentials credentials,
        string dnsName,
        string registrarLabel,
        CancellationToken ct = default)
    {
        // Handlers run most specific first; domain-not-found returns null without logging, and the
        // final catch covers any other failure except cancellation.
        try
        {
            var info = await _openSrsClient.LookupDomainAsync(credentials, dnsName, ct).ConfigureAwait(false);

            // A null response from the client is treated the same as having no data.
            if (info is null)
            {
                return null;
            }

            // The registrar name is the caller's label, not a value from the OpenSRS response.
            return MapOpenSrs(info, registrarLabel);
        }
        catch (OpenSrsAuthException ex)
        {
            _logger.LogDebug(ex, "Registrar lookup auth failed for {DNSName}.", dnsName);
            return null;
        }
        catch (OpenSrsDomainNotFoundException)
        {
            return null;
        }
        catch (OpenSrsRequestException ex)
        {
            _logger.LogDebug(ex, "Registrar lookup failed for {DNSName}.", dnsName);
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Registrar lookup failed for {DNSName}.", dnsName);
            return null;
        }
    }

    public async Task<RegistrationLookupResult?> TryRdapLookupAsync(
        string dnsName,
        CancellationToken ct = default)
    {
        // Normalization throws ArgumentException for blank input; it sits outside the try, so that
        // exception reaches the caller.
        var normalized = DomainNameHelper.NormalizeDnsName(dnsName);
        var tld = DomainNameHelper.ExtractTld(normalized);

        // A name with no dot, such as "localhost", has no TLD and skips RDAP.
        if (string.IsNullOrWhiteSpace(tld))
        {
            return null;
        }

        // The support check is outside the try, so its exceptions are not turned into null.
        if (!await _rdap.IsTldSupportedAsync(tld, ct).ConfigureAwait(false))
        {
            return null;
        }

        try
        {
            return await _rdap.LookupAsync(normalized, ct).ConfigureAwait(false);
        }
        catch (RegistrationLookupNotFoundException)
        {
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "RDAP lookup failed for {DNSName}.", normalized);
            return null;
        }
    }

    public async Task<RegistrationLookupResult?> TryWhoisLookupAsync(
        string dnsName,
        CancellationToken ct = default)
    {
        var normalized = DomainNameHelper.NormalizeDnsName(dnsName);

        try
        {
            // No TLD check is made here; an unsupported TLD surfaces as
            // RegistrationLookupUnsupportedTldException and becomes null.
            return await _whois.LookupAsync(normalized, ct).ConfigureAwait(false);
        }
        catch (RegistrationLookupNotFoundException)
        {
            return null;
        }
        catch (RegistrationLookupUnsupportedTldException)
        {
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "WHOIS lookup failed for {DNSName}.", normalized);
            return null;
        }
    }

    /// <summary>
    /// Contacts are copied into new RegistrationContact records and materialized as an array.
    /// </summary>
    private static RegistrationLookupResult MapOpenSrs(
        OpenSrsDomainInfo info,
        string registrarLabel)
    {
        return new RegistrationLookupResult(
            registrarLabel,
            info.ExpiresAtUtc,
            info.TransferLockKind,
            info.Contacts
                .Select(c => new RegistrationContact(
                    c.Role,
                    c.Email,
                    c.Organization,
                    c.DisplayName))
                .ToArray());
    }
}
