/*
 * Defines the JSON body of an agent certificate issue task with snake_case keys, serialized and
 * parsed through the CertificateIssueTaskJsonContext serializer context. ToJson and Deserialize
 * are meant to round-trip, and Deserialize rejects payloads without a usable request id.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>
/// Payload of an agent certificate issue task.
/// </summary>
public sealed class CertificateIssueTaskPayload
{
    [JsonPropertyName("request_id")]
    public Guid RequestId { get; set; }

    [JsonPropertyName("agent_id")]
    public Guid AgentId { get; set; }

    [JsonPropertyName("primary_dns_name")]
    public string PrimaryDNSName { get; set; } = string.Empty;

    [JsonPropertyName("trigger")]
    public CertificateIssueTaskTriggerKind Trigger { get; set; }

    public string ToJson()
    {
        return JsonSerializer.Serialize(this, CertificateIssueTaskJsonContext.Default.CertificateIssueTaskPayload);
    }

    public static CertificateIssueTaskPayload Deserialize(string json)
    {
        var payload = JsonSerializer.Deserialize(
            json,
            CertificateIssueTaskJsonContext.Default.CertificateIssueTaskPayload);
        // A literal JSON null gives a null payload, and a missing request_id leaves Guid.Empty;
        // both throw. AgentId and PrimaryDNSName are not checked, so they may come back empty.
        if (payload == null || payload.RequestId == Guid.Empty)
        {
            throw new InvalidOperationException("Certificate issue task payload is invalid.");
        }

        return payload;
    }
}
