using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Cloud;

/// <summary>
/// Provisioning state of a cloud host; stored as a smallint (provision_status, default 1), so the
/// numbers must not change. JSON form: not_provisioned, provisioning, ready, failed.
/// </summary>
[JsonConverter(typeof(CloudHostProvisionStatusJsonConverter))]
public enum CloudHostProvisionStatus : byte
{
    NotProvisioned = 1,
    Provisioning = 2,
    Ready = 3,
    Failed = 4,
}
