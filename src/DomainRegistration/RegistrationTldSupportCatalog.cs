/*
 * Answers whether a TLD can be looked up and which source, RDAP or WHOIS, is expected to serve it.
 * Both methods trim and lowercase the TLD, then check the set of dedicated WHOIS parsers and the
 * server map from a single RdapBootstrap. The two checks run in opposite orders. IsManagedTldAsync
 * tries the WHOIS set first and can answer without fetching bootstrap data.
 * ResolveExpectedLookupSourceKindAsync prefers RDAP, so a TLD found in both resolves to "rdap".
 */
using AlreLio.DomainRegistration.Registry.Rdap;
using AlreLio.DomainRegistration.Registry.Whois;
using Microsoft.Extensions.Logging;

namespace AlreLio.DomainRegistration;

public sealed class RegistrationTldSupportCatalog : IRegistrationTldSupportCatalog
{
    private readonly RdapBootstrap _bootstrap;

    public RegistrationTldSupportCatalog(
        IHttpClientFactory httpClientFactory,
        ILogger<RegistrationTldSupportCatalog> logger)
    {
        _bootstrap = new RdapBootstrap(httpClientFactory, logger);
    }

    public async Task<bool> IsManagedTldAsync(string? tld, CancellationToken ct = default)
    {
        // Blank input returns false here, while ResolveExpectedLookupSourceKindAsync throws on the
        // same input.
        if (string.IsNullOrWhiteSpace(tld))
        {
            return false;
        }

        var normalizedTld = tld.Trim().ToLowerInvariant();
        if (WhoisDedicatedTldRegistry.HasDedicatedParser(normalizedTld))
        {
            return true;
        }

        var servers = await _bootstrap.GetServersAsync(ct).ConfigureAwait(false);
        return servers.ContainsKey(normalizedTld);
    }

    public async Task<string> ResolveExpectedLookupSourceKindAsync(string? tld, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(tld))
        {
            throw new ArgumentException("tld is required.", nameof(tld));
        }

        var normalizedTld = tld.Trim().ToLowerInvariant();
        var servers = await _bootstrap.GetServersAsync(ct).ConfigureAwait(false);
        if (servers.ContainsKey(normalizedTld))
        {
            return "rdap";
        }

        if (WhoisDedicatedTldRegistry.HasDedicatedParser(normalizedTld))
        {
            return "whois";
        }

        throw new InvalidOperationException($"TLD '{normalizedTld}' is not a managed registration TLD.");
    }
}
