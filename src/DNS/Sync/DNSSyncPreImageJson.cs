/*
 * Turns a DNS sync pre-image into JSON, either from a stored record entity or from
 * provider-observed content, TTL and priority, using the generated DNSJsonContext metadata.
 */
using AlreLio.Persistence;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.DNS.Sync;

internal static class DNSSyncPreImageJson
{
    public static string? SerializeDb(DNSRecordEntity? r)
    {
        // A missing stored record yields null rather than JSON text.
        if (r is null) return null;

        return System.Text.Json.JsonSerializer.Serialize(new DNSSyncPreImageDbRecordState(r.Id, r.Name, r.RecordType, r.Content, r.TtlSeconds, r.Priority), DNSJsonContext.Default.DNSSyncPreImageDbRecordState);
    }

    public static string SerializeObserved(string content, int? ttlSeconds, int? priority = null)
    {
        return System.Text.Json.JsonSerializer.Serialize(new DNSSyncPreImageObservedState(content, ttlSeconds, priority), DNSJsonContext.Default
            .DNSSyncPreImageObservedState);
    }
}
