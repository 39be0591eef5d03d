/*
 * Converts the four trigger kinds to lowercase storage strings and back, and plugs the same
 * mapping into System.Text.Json through a converter, so stored values and serialized JSON share
 * one spelling. Writing an undefined enum value throws ArgumentOutOfRangeException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Certificate;

public static class CertificateIssueTaskTriggerKindExtensions
{
    public static string ToStorageValue(this CertificateIssueTaskTriggerKind value) => value switch
    {
        CertificateIssueTaskTriggerKind.Agent => "agent",
        CertificateIssueTaskTriggerKind.Manifest => "manifest",
        CertificateIssueTaskTriggerKind.Rekey => "rekey",
        CertificateIssueTaskTriggerKind.Management => "management",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null)
    };

    /// <summary>
    /// Input is trimmed and lowercased before matching, so " Manifest " parses to Manifest. Null or
    /// any other text falls to the default arm and throws ArgumentException.
    /// </summary>
    public static CertificateIssueTaskTriggerKind FromStorageValue(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        "agent" => CertificateIssueTaskTriggerKind.Agent,
        "manifest" => CertificateIssueTaskTriggerKind.Manifest,
        "rekey" => CertificateIssueTaskTriggerKind.Rekey,
        "management" => CertificateIssueTaskTriggerKind.Management,
        _ => throw new ArgumentException("trigger must be one of: agent, manifest, rekey, management.", nameof(raw))
    };
}

public sealed class CertificateIssueTaskTriggerKindJsonConverter : JsonConverter<CertificateIssueTaskTriggerKind>
{
    public override CertificateIssueTaskTriggerKind Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options) =>
        CertificateIssueTaskTriggerKindExtensions.FromStorageValue(reader.GetString());

    public override void Write(
        Utf8JsonWriter writer,
        CertificateIssueTaskTriggerKind value,
        JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToStorageValue());
}
