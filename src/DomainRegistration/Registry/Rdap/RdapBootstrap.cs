/*
 * Downloads the RDAP bootstrap directory and turns its "services" array into a map from each TLD
 * to that TLD's base URLs. The map is cached in static fields for 24 hours, and every instance in
 * the process shares that cache. GetServersAsync first checks the cache without locking. If the
 * cache is missing or stale, it takes a process-wide semaphore, checks again, and only then
 * downloads. An HTTP error status or unparseable JSON propagates to the caller, and the old cache
 * fields stay untouched. Malformed service entries are skipped silently. ResetCacheForTests clears
 * the static state so that the next call reloads.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace AlreLio.DomainRegistration.Registry.Rdap;

internal sealed class RdapBootstrap
{
    private static readonly TimeSpan CacheTtl = TimeSpan.FromHours(24);
    /// <summary>
    /// Static, so one refresh runs at a time across all instances; WaitAsync honours the caller's
    /// token while queued.
    /// </summary>
    private static readonly SemaphoreSlim Lock = new(1, 1);
    /// <summary>
    /// Replaced as a whole map, never edited after it is assigned, so readers on the lock-free path
    /// see either the old or the new map.
    /// </summary>
    private static IReadOnlyDictionary<string, string[]>? _servers;
    private static DateTime _loadedAtUtc = DateTime.MinValue;

    /// <summary>
    /// The IANA directory unless DOMAIN_REGISTRATION_RDAP_BOOTSTRAP_URL names another.
    /// </summary>
    private static string BootstrapUrl =>
        Environment.GetEnvironmentVariable("DOMAIN_REGISTRATION_RDAP_BOOTSTRAP_URL") is { Length: > 0 } url
            ? url
            : "https://data.iana.org/rdap/dns.json";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger _logger;

    public RdapBootstrap(
        IHttpClientFactory httpClientFactory,
        ILogger logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<IReadOnlyDictionary<string, string[]>> GetServersAsync(CancellationToken ct)
    {
        if (_servers is not null && DateTime.UtcNow - _loadedAtUtc < CacheTtl)
        {
            return _servers;
        }

        await Lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Re-checked under the lock: a caller that queued while another caller refreshed
            // returns that fresh map instead of downloading again.
            if (_servers is not null && DateTime.UtcNow - _loadedAtUtc < CacheTtl)
            {
                return _servers;
            }

            var client = _httpClientFactory.CreateClient("DomainRegistration.Rdap");
            using var response = await client
                .GetAsync(BootstrapUrl, ct)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);

            // Keys are lowercased and also compared case-insensitively, so lookups with "COM" or
            // "com" both hit.
            var map = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            if (doc.RootElement.TryGetProperty("services", out var services)
                && services.ValueKind == JsonValueKind.Array)
            {
                foreach (var service in services.EnumerateArray())
                {
                    // Each service is expected as [tlds, urls]; shorter entries are skipped, and
                    // elements beyond the second are ignored.
                    if (service.ValueKind != JsonValueKind.Array || service.GetArrayLength() < 2)
                    {
                        continue;
                    }

                    var tlds = service[0];
                    var urls = service[1];
                    if (tlds.ValueKind != JsonValueKind.Array || urls.ValueKind != JsonValueKind.Array)
                    {
                        continue;
                    }

                    var baseUrls = urls.EnumerateArray()
                        .Select(u => u.GetString())
                        .Where(u => !string.IsNullOrWhiteSpace(u))
                        .Cast<string>()
                        .ToArray();
                    // A service with no usable URL adds no TLDs, so those TLDs look unsupported to
                    // callers.
                    if (baseUrls.Length == 0)
                    {
                        continue;
                    }

                    foreach (var tldElement in tlds.EnumerateArray())
                    {
                        var tld = tldElement.GetString();
                        if (string.IsNullOrWhiteSpace(tld))
                        {
                            continue;
                        }
                        // Every TLD of one service shares the same array instance; if a later
                        // service lists the same TLD, it overwrites the earlier entry.
                        map[tld.ToLowerInvariant()] = baseUrls;
                    }
                }
            }

            _servers = map;
            _loadedAtUtc = DateTime.UtcNow;
            _logger.LogDebug("Loaded RDAP bootstrap with {Count} TLD entries.", map.Count);
            return _servers;
        }
        finally
        {
            Lock.Release();
        }
    }

    /// <summary>
    /// Forces the next GetServersAsync call past both freshness checks into a new download.
    /// </summary>
    internal static void ResetCacheForTests()
    {
        _servers = null;
        _loadedAtUtc = DateTime.MinValue;
    }
}
