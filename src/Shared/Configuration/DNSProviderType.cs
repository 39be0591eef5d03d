/*
 * DNS provider families with explicit numeric values, read and written through a custom JSON
 * converter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Configuration;

[JsonConverter(typeof(DNSProviderTypeJsonConverter))]
public enum DNSProviderType
{
    Bind = 0,
    Cloudflare = 1,
    PowerDns = 2,
    Rfc2136 = 3,
    Route53 = 4,
}
