/*
 * Converts CloudHostProvisionStatus to and from snake_case strings strictly. Read trims and
 * lower-cases the input, accepts four names, and throws JsonException for blank or unknown text.
 * Write goes through ToSnake, which throws ArgumentOutOfRangeException for an undefined enum
 * value. TryParse accepts the same input set but reports failure by returning false instead of
 * throwing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Cloud;

/// <summary>Serializes <see cref="CloudHostProvisionStatus"/> as snake_case strings.</summary>
public sealed class CloudHostProvisionStatusJsonConverter : JsonConverter<CloudHostProvisionStatus>
{
    public override CloudHostProvisionStatus Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // For a JSON null token GetString returns null, so a null status fails the blank check
        // below rather than getting a default.
        string? raw = reader.GetString();
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new JsonException("provision_status must be not_provisioned, provisioning, ready, or failed.");
        }

        // Example: " Ready " becomes "ready", which maps to Ready. "done" throws the same message
        // as blank input.
        return raw.Trim().ToLowerInvariant() switch
        {
            "not_provisioned" => CloudHostProvisionStatus.NotProvisioned,
            "provisioning" => CloudHostProvisionStatus.Provisioning,
            "ready" => CloudHostProvisionStatus.Ready,
            "failed" => CloudHostProvisionStatus.Failed,
            _ => throw new JsonException("provision_status must be not_provisioned, provisioning, ready, or failed."),
        };
    }

    public override void Write(Utf8JsonWriter writer, CloudHostProvisionStatus value, JsonSerializerOptions options)
        => writer.WriteStringValue(ToSnake(value));

    /// <summary>
    /// ToSnake is static, so callers can produce the stored string without a serializer. An
    /// unlisted value throws instead of being written.
    /// </summary>
    public static string ToSnake(CloudHostProvisionStatus value)
        => value switch
        {
            CloudHostProvisionStatus.NotProvisioned => "not_provisioned",
            CloudHostProvisionStatus.Provisioning => "provisioning",
            CloudHostProvisionStatus.Ready => "ready",
            CloudHostProvisionStatus.Failed => "failed",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        };

    /// <summary>
    /// This mirrors Read's trimming, lower-casing and accepted names. On a false return, value is
    /// left as the enum's default.
    /// </summary>
    public static bool TryParse(string? raw, out CloudHostProvisionStatus value)
    {
        // An out parameter must be assigned on every path, including the early false returns.
        value = default;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // Example: "FAILED" becomes "failed", which sets Failed and returns true. "unknown"
        // reaches the default case and returns false.
        switch (raw.Trim().ToLowerInvariant())
        {
            case "not_provisioned":
                value = CloudHostProvisionStatus.NotProvisioned;
                return true;
            case "provisioning":
                value = CloudHostProvisionStatus.Provisioning;
                return true;
            case "ready":
                value = CloudHostProvisionStatus.Ready;
                return true;
            case "failed":
                value = CloudHostProvisionStatus.Failed;
                return true;
            default:
                return false;
        }
    }
}
