/*
 * Converts the control-capability enum to and from JSON strings leniently: blank, null or
 * unrecognised tokens read as ZoneOnly instead of failing, and writing goes through the shared
 * ToJsonValue mapping.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Configuration;

/// <summary>JSON string ↔ <see cref="DNSProviderControlCapabilityKind"/> (snake_case tokens).</summary>
public sealed class DNSProviderControlCapabilityKindJsonConverter : JsonConverter<DNSProviderControlCapabilityKind>
{
    public override DNSProviderControlCapabilityKind Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        var raw = reader.GetString();
        if (string.IsNullOrWhiteSpace(raw))
            return DNSProviderControlCapabilityKind.ZoneOnly;

        var normalized = raw.Trim().ToLowerInvariant();
        // Matching happens after trimming and lowercasing, so " Full_Control " and "FullControl"
        // both give FullControl.
        return normalized switch
        {
            "full_control" or "fullcontrol" => DNSProviderControlCapabilityKind.FullControl,
            _ => DNSProviderControlCapabilityKind.ZoneOnly,
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        DNSProviderControlCapabilityKind value,
        JsonSerializerOptions options)
        => writer.WriteStringValue(ToJsonValue(value));

    /// <summary>
    /// Any value other than FullControl, including undefined casts, writes zone_only.
    /// </summary>
    public static string ToJsonValue(DNSProviderControlCapabilityKind value)
        => value == DNSProviderControlCapabilityKind.FullControl ? "full_control" : "zone_only";
}
