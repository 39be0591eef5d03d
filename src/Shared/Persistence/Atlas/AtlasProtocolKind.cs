using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Atlas;

/// <summary>
/// Probe protocol; the wire form is the lowercased member name (icmp, tcp, dns, http, https, tls,
/// udp, traceroute).
/// </summary>
[JsonConverter(typeof(AtlasProtocolKindJsonConverter))]
public enum AtlasProtocolKind
{
    Icmp = 0,
    Tcp = 1,
    Dns = 2,
    Http = 3,
    Https = 4,
    Tls = 5,
    Udp = 6,
    Traceroute = 7,
}
