using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Configuration;

/// <summary>
/// DNS provider stack capability: zone import only vs full inbound zone sync + outbound apply with
/// track-and-resync (unknown provider apply outcome after commit is a defect, not a supported state).
/// </summary>
[JsonConverter(typeof(DNSProviderControlCapabilityKindJsonConverter))]
public enum DNSProviderControlCapabilityKind
{
  /// <summary>Read-only external zone import; no inbound sync or outbound driver apply.</summary>
  ZoneOnly = 0,

  /// <summary>AXFR poll ingest, alrelio driver apply, and <c>resync</c> are all supported.</summary>
  FullControl = 1,
}
