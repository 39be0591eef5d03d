using System.Text.Json;
using System.Text.Json.Serialization;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Configuration;

/// <summary>
/// Non-secret metadata about an agent identity bundle. Records the custody
/// profile version plus the protection availability that was true at the time
/// of enrollment or rotation. Does not encode policy or RBAC.
/// </summary>
public sealed class AgentIdentityMeta {
  /// <summary>
  /// Newly built metadata carries this version; records read from disk keep whatever version they
  /// stored.
  /// </summary>
  public const int CurrentVersion = 1;

  public int Version { get; init; } = CurrentVersion;

  /// <summary>Selected custody profile (enum name as stored in the database).</summary>
  [JsonConverter(typeof(AgentIdentityCustodyProfileKindJsonConverter))]
  public AgentIdentityCustodyProfileKind CustodyProfile { get; init; }

  /// <summary>Protection availability at enrollment: <c>available</c> or <c>unavailable</c>.</summary>
  public string HardwareProtection { get; init; } = "";

  /// <summary>Risk label: <c>low</c> or <c>medium</c> based on hardware protection.</summary>
  public string Risk { get; init; } = "";

  /// <summary>Public key fingerprint when available.</summary>
  public string? PublicKeyFingerprint { get; init; }

  /// <summary>Date (UTC) of initial enrollment.</summary>
  public DateTime? EnrolledAtUtc { get; init; }

  /// <summary>Date (UTC) of last rotation, if any.</summary>
  public DateTime? LastRotationAtUtc { get; init; }

  /// <summary>Builds metadata for a profile with current timestamps.</summary>
  public static AgentIdentityMeta ForCustody(
    AgentIdentityCustodyProfileKind profile,
    string? fingerprint = null) {
    // Both profiles record the enrollment date.
    return profile == AgentIdentityCustodyProfileKind.TpmBacked
      ? new AgentIdentityMeta {
          CustodyProfile = profile,
          HardwareProtection = "available",
          Risk = "low",
          PublicKeyFingerprint = fingerprint,
          EnrolledAtUtc = DateTime.UtcNow
        }
      : new AgentIdentityMeta {
          CustodyProfile = profile,
          HardwareProtection = "unavailable",
          Risk = "medium",
          PublicKeyFingerprint = fingerprint,
          EnrolledAtUtc = DateTime.UtcNow
        };
  }

  /// <summary>Write metadata to disk.</summary>
  public static void Write(string path, AgentIdentityMeta meta) {
    // Path must include a directory part; a bare file name makes GetDirectoryName return an empty
    // string and CreateDirectory throw.
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    // Uses the source-generated context so serialization matches TryRead and the custom profile
    // converter.
    string json = JsonSerializer.Serialize(meta, AgentIdentityMetaJsonContext.Default.AgentIdentityMeta);
    // Overwrites any existing file in place.
    File.WriteAllText(path, json);
  }

  /// <summary>Read metadata from disk; returns false when missing or invalid.</summary>
  public static bool TryRead(string path, out AgentIdentityMeta? meta) {
    meta = null;
    if (!File.Exists(path)) {
      return false;
    }
    try {
      string json = File.ReadAllText(path);
      // A file containing the JSON literal null yields null here and is reported as false.
      meta = JsonSerializer.Deserialize<AgentIdentityMeta>(json, AgentIdentityMetaJsonContext.Default.AgentIdentityMeta);
      return meta is not null;
    } catch (JsonException) {
      return false;
    }
  }
}
