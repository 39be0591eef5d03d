/*
 * Decides whether a domain publishes DNSSEC by querying live DNS. It picks a recursive resolver,
 * either from an environment variable or a fixed public address, and uses it to find the zone's
 * name servers. It then asks those servers directly for a key-signing DNSKEY, finds the parent
 * zone's servers, and asks them for a DS record for the domain. The two yes/no answers map to
 * "enabled", "disabled" or "incomplete". Resolver and name-server listing failures surface as
 * InvalidOperationException, while failures of single servers during the DNSKEY and DS probes are
 * logged and the next server is tried.
 */
using System.Net;
using System.Net.Sockets;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using AlreLio.Shared.Persistence.Domain;
using Microsoft.Extensions.Logging;

namespace AlreLio.Data.Persistence.Domain;

public sealed class AuthoritativeDnssecProbeProvider : IDomainDnssecLookup
{
    private ILogger<AuthoritativeDnssecProbeProvider> _logger;
    /// <summary>
    /// Every DnsClient in this class is created with this timeout, so a probe that walks several
    /// unresponsive servers can spend up to 10 seconds on each one.
    /// </summary>
    private const int QueryTimeoutMs = 10_000;

    public AuthoritativeDnssecProbeProvider(ILogger<AuthoritativeDnssecProbeProvider> logger)
        => _logger = logger;

    /// <summary>
    /// The value is read on every access, so a changed DOMAIN_DNSSEC_RESOLVER applies to the next
    /// lookup. An unset or whitespace-only value gives null; otherwise the trimmed text is
    /// returned, which may be an IP address or a host name.
    /// </summary>
    public static string? ConfiguredResolver
    {
        get
        {
            if (!String.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DOMAIN_DNSSEC_RESOLVER")))
                return Environment.GetEnvironmentVariable("DOMAIN_DNSSEC_RESOLVER")!.Trim();

            return null;
        }
    }

    /// <summary>
    /// This method is not async, so a blank name throws ArgumentException straight to the caller
    /// rather than inside the returned task.
    /// </summary>
    public Task<DomainDnssecLookupResult> LookupAsync(string dnsName, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(dnsName))
            throw new ArgumentException("dnsName is required.", nameof(dnsName));

        // For example, " Example.COM. " becomes "example.com" before any query is made.
        return LookupCoreAsync(NormalizeZoneName(dnsName), ct);
    }

    private async Task<DomainDnssecLookupResult> LookupCoreAsync(string zoneName, CancellationToken ct)
    {
        // The same resolver serves both the domain's NS lookup and, later, the parent's NS lookup
        // in the DS check.
        IPAddress? resolver = await ResolveResolverAsync(ct).ConfigureAwait(false);
        if (resolver is null)
            throw new InvalidOperationException("DNS resolver is not available for DNSSEC checks.");

        IReadOnlyList<IPAddress> authoritativeNs;
        try
        {
            authoritativeNs = await ListAuthoritativeNsAddressesAsync(zoneName, resolver, ct).ConfigureAwait(false);
        }
        catch (InvalidOperationException)
        {
            // Errors already raised as InvalidOperationException, such as a non-NoError NS reply,
            // pass through unchanged. Only socket, timeout and I/O errors are wrapped below.
            throw;
        }
        catch (Exception ex) when (ex is SocketException or TimeoutException or IOException)
        {
            throw new InvalidOperationException("DNSSEC check could not reach authoritative name servers.", ex);
        }

        // NS records can exist while none of their host names resolves to an address, which leaves
        // this list empty.
        if (authoritativeNs.Count == 0)
            throw new InvalidOperationException("Authoritative name servers could not be resolved for this domain.");

        // The DNSKEY answer comes from the zone's own servers and the DS answer from the parent's
        // servers. The two probes run one after the other.
        bool hasDnskey = await QueryHasKskDnskeyAsync(zoneName, authoritativeNs, ct).ConfigureAwait(false);
        bool hasDs = await QueryHasParentDsAsync(zoneName, resolver, ct).ConfigureAwait(false);

        return new DomainDnssecLookupResult(
            ClassifyPublication(hasDnskey, hasDs),
            HasDnskey: hasDnskey,
            HasDs: hasDs,
            LookupSourceKind: "authoritative_dns");
    }

    /// <summary>
    /// For example, a DNSKEY without a DS gives "incomplete", and so does a DS without a DNSKEY.
    /// </summary>
    private static string ClassifyPublication(bool hasDnskey, bool hasDs)
    {
        if (hasDnskey && hasDs)
            return "enabled";
        if (!hasDnskey && !hasDs)
            return "disabled";
        return "incomplete";
    }

    private async Task<IPAddress?> ResolveResolverAsync(CancellationToken ct)
    {
        string? configured = ConfiguredResolver;
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // A configured value that cannot be resolved throws instead of falling back to the
            // public addresses below.
            IPAddress? explicitResolver = await ResolveAddressAsync(configured!, ct).ConfigureAwait(false);
            if (explicitResolver is null)
                throw new InvalidOperationException("DOMAIN_DNSSEC_RESOLVER could not be resolved.");
            return explicitResolver;
        }

        // These are IP literals, so ResolveAddressAsync parses them without any DNS lookup.
        IPAddress? dotnetResolver = await ResolveAddressAsync("8.8.8.8", ct).ConfigureAwait(false);
        if (dotnetResolver is not null)
            return dotnetResolver;

        return await ResolveAddressAsync("1.1.1.1", ct).ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<IPAddress>> ListAuthoritativeNsAddressesAsync(
        string zoneName,
        IPAddress resolver,
        CancellationToken ct)
    {
        using DnsClient client = new DnsClient(resolver, QueryTimeoutMs);
        // Recursion is requested because this query goes to a recursive resolver, not to the
        // zone's own servers.
        DnsQueryOptions options = new DnsQueryOptions
        {
            IsRecursionDesired = true,
            IsDnsSecOk = false
        };

        DomainName name = DomainName.Parse(zoneName);
        DnsMessage? response = await client.ResolveAsync(
            name,
            RecordType.Ns,
            RecordClass.INet,
            options,
            ct).ConfigureAwait(false);

        // Any code other than NoError throws, for example NXDOMAIN for a domain that does not
        // exist.
        if (response is null || response.ReturnCode != ReturnCode.NoError)
            throw new InvalidOperationException("Authoritative name servers could not be resolved for this domain.");

        // The trailing dot is trimmed so the names resolve as plain host names, and names that
        // differ only in case collapse to one.
        List<string> hosts = response.AnswerRecords
            .OfType<NsRecord>()
            .Select(r => r.NameServer.ToString().TrimEnd('.'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // NS records may come in the authority section rather than the answer; fall back to those.
        if (hosts.Count == 0 && response.AuthorityRecords.Count > 0)
        {
            hosts = response.AuthorityRecords
                .OfType<NsRecord>()
                .Select(r => r.NameServer.ToString().TrimEnd('.'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        List<IPAddress> addresses = new List<IPAddress>();
        foreach (string host in hosts)
        {
            // Host names go through the system resolver, not through the resolver chosen above. A
            // host that fails to resolve is skipped, and only one address is kept per host.
            IPAddress? address = await ResolveAddressAsync(host, ct).ConfigureAwait(false);
            if (address is not null)
                addresses.Add(address);
        }

        // This removes the same address reached through two different NS host names.
        return addresses.Distinct().ToList();
    }

    private async Task<bool> QueryHasKskDnskeyAsync(
        string zoneName,
        IReadOnlyList<IPAddress> authoritativeNs,
        CancellationToken ct)
    {
        DomainName name = DomainName.Parse(zoneName);
        // Recursion is turned off so each server must answer from its own zone data.
        DnsQueryOptions options = new DnsQueryOptions
        {
            IsRecursionDesired = false,
            IsDnsSecOk = false
        };

        // Servers are tried in order, and the first one that returns a KSK ends the search. An
        // error reply or a network failure moves on to the next server, and the result is false
        // once every server has been tried without a KSK.
        foreach (IPAddress server in authoritativeNs)
        {
            using DnsClient client = new DnsClient(server, QueryTimeoutMs);
            try
            {
                DnsMessage? response = await client.ResolveAsync(
                    name,
                    RecordType.DnsKey,
                    RecordClass.INet,
                    options,
                    ct).ConfigureAwait(false);

                if (response is null || response.ReturnCode != ReturnCode.NoError)
                    continue;

                // A DNSKEY set in which no key has the SEP flag counts as having no DNSKEY here.
                if (response.AnswerRecords.OfType<DnsKeyRecord>().Any(IsKsk))
                    return true;
            }
            catch (Exception ex) when (ex is SocketException or TimeoutException or IOException)
            {
                _logger.LogDebug(ex, "DNSKEY query to {Server} for {Zone} failed.", server, zoneName);
            }
        }

        return false;
    }

    private async Task<bool> QueryHasParentDsAsync(string zoneName, IPAddress resolver, CancellationToken ct)
    {
        // For "a.b.example.com" the loop checks DS for "a.b.example.com" in "b.example.com" only.
        string[] labels = zoneName.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A single-label name such as "com" has no parent zone to hold a DS, so the result is
        // false.
        if (labels.Length < 2)
            return false;

        // Only the domain's own delegation is checked; the parent is non-empty, so the root is never queried.
        for (int splitIndex = 0; splitIndex < 1; splitIndex++)
        {
            // For labels ["shop","example","com"] and splitIndex 0, span (0,3) gives
            // "shop.example.com" and span (1,2) gives "example.com".
            string childZone = string.Join('.', labels.AsSpan(splitIndex, labels.Length - splitIndex));
            string parentZone = string.Join('.', labels.AsSpan(splitIndex + 1, labels.Length - splitIndex - 1));

            if (string.IsNullOrWhiteSpace(parentZone))
                continue;

            // Only a DS for the domain itself counts; ancestor delegations are not considered.
            bool hasDs = await QueryDsAtParentAsync(childZone, parentZone, resolver, ct).ConfigureAwait(false);
            if (hasDs)
                return true;
        }

        return false;
    }

    private async Task<bool> QueryDsAtParentAsync(
        string childZone,
        string parentZone,
        IPAddress resolver,
        CancellationToken ct)
    {
        IReadOnlyList<IPAddress> parentNs;
        try
        {
            // DS records live in the parent zone, so the parent's own servers are found through
            // the recursive resolver and then queried directly.
            parentNs = await ListAuthoritativeNsAddressesAsync(parentZone, resolver, ct)
                .ConfigureAwait(false);
        }
        catch (InvalidOperationException)
        {
            // A parent whose name servers cannot be listed counts as having no DS, so the check
            // reports no DS instead of failing.
            return false;
        }

        // Parent NS host names that resolve to no address also count as no DS.
        if (parentNs.Count == 0)
            return false;

        DomainName name = DomainName.Parse(childZone);
        DnsQueryOptions options = new DnsQueryOptions
        {
            IsRecursionDesired = false,
            IsDnsSecOk = false
        };

        foreach (IPAddress server in parentNs)
        {
            using DnsClient client = new DnsClient(server, QueryTimeoutMs);
            try
            {
                DnsMessage? response = await client.ResolveAsync(
                    name,
                    RecordType.Ds,
                    RecordClass.INet,
                    options,
                    ct).ConfigureAwait(false);

                // Any DS record in the answer counts; its key tag and digest are not compared with
                // the child's DNSKEY.
                if (response is not null
                    && response.ReturnCode == ReturnCode.NoError
                    && response.AnswerRecords.OfType<DsRecord>().Any())
                {
                    return true;
                }
            }
            catch (Exception ex) when (ex is SocketException or TimeoutException or IOException)
            {
                _logger.LogDebug(
                    ex,
                    "DS query to {Server} for {Owner} in parent {Parent} failed.",
                    server,
                    childZone,
                    parentZone);
            }
        }

        return false;
    }

    /// <summary>
    /// Only the SEP flag bit is tested; the protocol and algorithm fields are not looked at.
    /// </summary>
    private static bool IsKsk(DnsKeyRecord record)
        => record.Flags.HasFlag(DnsKeyFlags.SecureEntryPoint);

    /// <summary>
    /// Lower-casing makes the same domain written in any case give one zone name, and removing the
    /// trailing dot turns the fully qualified form into the plain one.
    /// </summary>
    private static string NormalizeZoneName(string dnsName)
        => dnsName.Trim().TrimEnd('.').ToLowerInvariant();

    private static async Task<IPAddress?> ResolveAddressAsync(string hostOrIp, CancellationToken ct)
    {
        // An IP literal is returned as it is, with no lookup.
        if (IPAddress.TryParse(hostOrIp, out IPAddress? parsed))
            return parsed;

        try
        {
            IPAddress[] addresses = await System.Net.Dns.GetHostAddressesAsync(hostOrIp, ct).ConfigureAwait(false);
            // The first IPv4 or IPv6 address is taken in the order the system returns them; if
            // there is none, the result is null.
            return addresses.FirstOrDefault(a =>
                a.AddressFamily == AddressFamily.InterNetwork
                || a.AddressFamily == AddressFamily.InterNetworkV6);
        }
        catch
        {
            // Any failure of the lookup becomes null, so callers treat the host as unresolvable
            // instead of seeing an exception.
            return null;
        }
    }
}
