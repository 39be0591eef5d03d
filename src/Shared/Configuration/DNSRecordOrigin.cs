using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Configuration;

/// <summary>
/// External rows come from provider sync, User rows from operators.
/// </summary>
[JsonConverter(typeof(DNSRecordOriginJsonConverter))]
public enum DNSRecordOrigin
{
  User = 0,
  External = 1,

  // Other names of User used by the change-set and draft code.
  Local = User,
  UserManaged = User,
}
