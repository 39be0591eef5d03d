/*
 * Classifies a network hop into a carrier kind, first by ASN lookup in a fixed table, then by
 * lowercase substring matches on its hostname.
 */
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Known Tier-1 transit ASNs / hostname families.
/// </summary>
public static class AtlasTier1CarrierRegistry
{
    private static readonly Dictionary<int, AtlasCarrierKind> AsnMap = new()
    {
        [3356] = AtlasCarrierKind.Lumen,
        [174] = AtlasCarrierKind.Cogent,
        [6762] = AtlasCarrierKind.Sparkle,
        [2914] = AtlasCarrierKind.Lumen,
        [1299] = AtlasCarrierKind.Telia,
        [3257] = AtlasCarrierKind.Cogent,
        [6939] = AtlasCarrierKind.Cogent,
    };

    /// <summary>
    /// Null, zero and negative ASNs return false without a lookup.
    /// </summary>
    public static bool IsTier1Asn(int? asn) => asn is > 0 && AsnMap.ContainsKey(asn.Value);

    public static AtlasCarrierKind? ResolveCarrier(string hostname, int? asn)
    {
        // A mapped ASN wins, even when the hostname would match a different carrier.
        if (asn is > 0 && AsnMap.TryGetValue(asn.Value, out var kind))
        {
            return kind;
        }

        // Lowercasing makes the ordinal checks case-insensitive; checks run in order and the first
        // hit wins, e.g. a name containing both cogentco.com and telia gives Cogent.
        var ptr = hostname.ToLowerInvariant();
        if (ptr.Contains("level3.net", StringComparison.Ordinal)
            || ptr.Contains("lumen.com", StringComparison.Ordinal))
        {
            return AtlasCarrierKind.Lumen;
        }

        if (ptr.Contains("cogentco.com", StringComparison.Ordinal))
        {
            return AtlasCarrierKind.Cogent;
        }

        if (ptr.Contains("seabone", StringComparison.Ordinal)
            || ptr.Contains("tisparkle", StringComparison.Ordinal))
        {
            return AtlasCarrierKind.Sparkle;
        }

        if (ptr.Contains("twelve99", StringComparison.Ordinal)
            || ptr.Contains("telia", StringComparison.Ordinal))
        {
            return AtlasCarrierKind.Telia;
        }

        return null;
    }
}
