/*
 * Converts DNSRecordOrigin to and from the JSON strings "user" and "external".
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Configuration;

public sealed class DNSRecordOriginJsonConverter : JsonConverter<DNSRecordOrigin>
{
    public override DNSRecordOrigin Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Null, empty or blank strings read as User. Other text is trimmed and matched
        // case-insensitively, and anything unrecognised throws JsonException.
        var raw = reader.GetString();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return DNSRecordOrigin.User;
        }

        return raw.Trim().ToLowerInvariant() switch
        {
            "user" => DNSRecordOrigin.User,
            "external" => DNSRecordOrigin.External,
            _ => throw new JsonException("origin must be user or external.")
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        DNSRecordOrigin value,
        JsonSerializerOptions options)
    {
        writer.WriteStringValue(ToJsonValue(value));
    }

    public static string ToJsonValue(DNSRecordOrigin value)
    {
        // Every value except External, including undefined ones, is written as "user".
        return value switch
        {
            DNSRecordOrigin.External => "external",
            _ => "user"
        };
    }
}
