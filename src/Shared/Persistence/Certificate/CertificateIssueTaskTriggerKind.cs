/*
 * Kinds of trigger for certificate issue tasks; JSON uses a custom converter.
 */
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Certificate;

[JsonConverter(typeof(CertificateIssueTaskTriggerKindJsonConverter))]
public enum CertificateIssueTaskTriggerKind
{
    Agent = 0,
    Manifest = 1,
    Rekey = 2,
    Management = 3
}
