/*
 * Defines the JSON body an agent returns for a certificate issue task, with the same snake_case
 * naming and serializer-context pattern as the issue task payload. Deserialize accepts a payload
 * only when a non-empty request id is present.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>
/// Result payload of a certificate issue task.
/// </summary>
public sealed class CertificateIssueTaskResultPayload
{
    [JsonPropertyName("request_id")]
    public Guid RequestId { get; set; }

    /// <summary>
    /// Nullable, so the result can be reported even when no certificate id exists; a missing or
    /// null key deserializes to null.
    /// </summary>
    [JsonPropertyName("certificate_id")]
    public Guid? CertificateId { get; set; }

    [JsonPropertyName("primary_dns_name")]
    public string PrimaryDNSName { get; set; } = string.Empty;

    /// <summary>
    /// Free-form text; neither ToJson nor Deserialize checks its value.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    public string ToJson()
    {
        return JsonSerializer.Serialize(this, CertificateIssueTaskJsonContext.Default.CertificateIssueTaskResultPayload);
    }

    public static CertificateIssueTaskResultPayload Deserialize(string json)
    {
        var payload = JsonSerializer.Deserialize(
            json,
            CertificateIssueTaskJsonContext.Default.CertificateIssueTaskResultPayload);
        // Only the request id is validated; malformed JSON fails earlier with the serializer's own
        // exception.
        if (payload == null || payload.RequestId == Guid.Empty)
        {
            throw new InvalidOperationException("Certificate issue task result payload is invalid.");
        }

        return payload;
    }
}
