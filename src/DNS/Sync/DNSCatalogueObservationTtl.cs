/*
 * Decides whether a catalogue TTL and a provider-observed TTL agree.
 */
namespace AlreLio.DNS.Sync;

public static class DNSCatalogueObservationTtl
{
    public static bool Aligned(int? catalogueTtlSeconds, int? observedTtlSeconds)
    {
        // A null on either side counts as aligned; for example, (300, null) returns true.
        if (catalogueTtlSeconds is null || observedTtlSeconds is null) return true;

        return catalogueTtlSeconds.Value == observedTtlSeconds.Value;
    }
}
