/*
 * Maps provider-type JSON strings to the enum with trimming, case folding and underscore aliases,
 * and rejects unknown tokens. It writes canonical lowercase names through ToJsonValue, so written
 * output always reads back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Configuration;

/// <summary>JSON string ↔ <see cref="DNSProviderType"/> (lowercase ASCII tokens).</summary>
public sealed class DNSProviderTypeJsonConverter : JsonConverter<DNSProviderType>
{
    public override DNSProviderType Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        var raw = reader.GetString();
        // A blank or JSON null value defaults to Bind rather than raising an error; only non-blank
        // unknown tokens throw.
        if (string.IsNullOrWhiteSpace(raw))
            return DNSProviderType.Bind;

        var normalized = raw.Trim().ToLowerInvariant();
        // For example, "Power_DNS" becomes "power_dns" and maps to PowerDns.
        return normalized switch
        {
            "bind"       => DNSProviderType.Bind,
            "cloudflare" => DNSProviderType.Cloudflare,
            "powerdns"   or "power_dns" => DNSProviderType.PowerDns,
            "rfc2136"    or "rfc_2136"  => DNSProviderType.Rfc2136,
            "route53"    or "route_53"  => DNSProviderType.Route53,
            _ => throw new JsonException(
                "providerType must be bind, cloudflare, powerdns, rfc2136, or route53."),
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        DNSProviderType value,
        JsonSerializerOptions options)
        => writer.WriteStringValue(ToJsonValue(value));

    /// <summary>
    /// Undefined enum values fall back to "bind", which matches the default used when reading blank
    /// input.
    /// </summary>
    public static string ToJsonValue(DNSProviderType value) => value switch
    {
        DNSProviderType.Cloudflare => "cloudflare",
        DNSProviderType.PowerDns   => "powerdns",
        DNSProviderType.Rfc2136    => "rfc2136",
        DNSProviderType.Route53    => "route53",
        _                          => "bind",
    };
}
