/*
 * IP version for Atlas data; Ipv4 is zero and therefore the default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Atlas;

[JsonConverter(typeof(AtlasIpVersionKindJsonConverter))]
public enum AtlasIpVersionKind
{
    Ipv4 = 0,
    Ipv6 = 1,
}
