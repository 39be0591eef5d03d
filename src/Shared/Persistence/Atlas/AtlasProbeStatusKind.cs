using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Atlas;

/// <summary>Outcome of one probe: success, timeout, unreachable, dns_failure, tls_failure, error.</summary>
[JsonConverter(typeof(AtlasProbeStatusKindJsonConverter))]
public enum AtlasProbeStatusKind
{
    Success = 0,
    Timeout = 1,
    Unreachable = 2,
    DnsFailure = 3,
    TlsFailure = 4,
    Error = 5,
}
