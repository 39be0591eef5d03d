#pragma warning disable IL3050 // AOT-friendly serialization only; callers are in annotated config/API paths.
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace AlreLio.Shared.Configuration;

/// <summary>
/// Root settings object; both sections are created eagerly so a JSON document that omits them still
/// yields non-null sections with their defaults.
/// </summary>
public class AppConfig
{
    public CertificatesConfig Certificates { get; set; } = new();
    public WebServerConfig WebServer { get; set; } = new();

    /// <summary>Process working directory in effect when path helpers were used (same for <see cref="ConfigJson"/>, AppData, ACME JWK, and relative cert paths).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? ProcessCwdHintForDiagnostics { get; set; }
}

public sealed class ManagedDNSDomain
{
    /// <summary>
    /// Holds the row key; Name is the zone name and ProviderId links the upstream DNS provider.
    /// </summary>
    public int Id { get; set; }
    public int ProviderId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>Upstream DNS provider zone key (e.g. Cloudflare zone id), normalised to uppercase. Empty for rows created before this column existed or synced from supervisor payload.</summary>
    public string ProviderZoneId { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>
/// One certificate row. The JSON string fields default to "[]" or "{}" so that parsing a freshly
/// created instance succeeds instead of meeting null.
/// </summary>
public sealed class ManagedCertificate
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Stack-level provider id; CertificateProviderId, when set, is the per-certificate override.
    /// </summary>
    public int ProviderId { get; set; }
    /// <summary>Per-certificate ACME directory (<c>certificates.provider_id</c>). Primary SAN overrides stack-level default only.</summary>
    public int? CertificateProviderId { get; set; }
    /// <summary>Primary SAN — empty if none (certificates may exist without DNS orders / stack names).</summary>
    public string Domain { get; set; } = string.Empty;
    /// <summary>Alias of <see cref="Domain"/> for readability.</summary>
    public string PrimaryDNSName => Domain;
    /// <summary>Enables automatic ACME renewal when <c>true</c>; remains included in bulk “renew all” regardless of this value.</summary>
    public bool Enabled { get; set; }
    /// <summary>Alias of <see cref="Enabled"/>.</summary>
    public bool AllowRenewal => Enabled;
    /// <summary>
    /// JSON array text of the extra SAN names beyond Domain; the default is an empty array, not
    /// null.
    /// </summary>
    public string AdditionalDnsNamesJson { get; set; } = "[]";
    public string ConfigJson { get; set; } = "{}";
    /// <summary>Opaque persistence JSON mirroring <c>certificate_catalogue_snapshot</c> in <c>certificate_metadata</c>.</summary>
    public string CatalogueSnapshotJson { get; set; } = "{}";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>
    /// Deserializes <see cref="ConfigJson"/> using <paramref name="metadataTypeInfo"/>.
    /// Callers that need <c>ConfigJson</c> DTO shapes must supply metadata from their own partial
    /// <c>[JsonSerializable]</c> context (AOT-safe). Shared code must not register app DTOs here.
    /// </summary>
    public T? ParseConfigJson<
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors | DynamicallyAccessedMemberTypes.PublicProperties)] T>(
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> metadataTypeInfo)
    {
        // Null, empty or whitespace JSON yields default(T) rather than an exception, so callers
        // must handle a null result.
        if (string.IsNullOrWhiteSpace(ConfigJson))
            return default;
        try
        {
            // The JsonTypeInfo carries source-generated metadata, so no reflection is needed at
            // runtime and the call stays usable under trimming and AOT.
            return JsonSerializer.Deserialize(ConfigJson, metadataTypeInfo);
        }
        catch (JsonException)
        {
            // Malformed JSON also yields default(T), so a corrupt stored value cannot be told
            // apart from an absent one. Errors that are not JsonException still propagate.
            return default;
        }
    }

    /// <summary>
    /// Deserializes <see cref="CatalogueSnapshotJson"/> using caller-supplied metadata.
    /// </summary>
    public T? ParseCatalogueSnapshotJson<
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors | DynamicallyAccessedMemberTypes.PublicProperties)] T>(
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> metadataTypeInfo)
    {
        // Same empty-input rule as ParseConfigJson: blank text yields default(T).
        if (string.IsNullOrWhiteSpace(CatalogueSnapshotJson))
            return default;
        try
        {
            return JsonSerializer.Deserialize(CatalogueSnapshotJson, metadataTypeInfo);
        }
        catch (JsonException)
        {
            // A malformed snapshot yields default(T) instead of throwing.
            return default;
        }
    }
}

/// <summary>
/// Has the same JSON fields as ManagedCertificate but no per-certificate provider override; the
/// parse helpers behave identically.
/// </summary>
public sealed class EffectiveTlsCertificate
{
    public int Id { get; set; }
    public int ProviderId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    /// <summary>Alias of <see cref="Enabled"/>.</summary>
    public bool AllowRenewal => Enabled;
    public string AdditionalDnsNamesJson { get; set; } = "[]";
    public string ConfigJson { get; set; } = "{}";
    public string CatalogueSnapshotJson { get; set; } = "{}";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>See <see cref="ManagedCertificate.ParseConfigJson"/>.</summary>
    public T? ParseConfigJson<
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors | DynamicallyAccessedMemberTypes.PublicProperties)] T>(
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> metadataTypeInfo)
    {
        // Blank JSON yields default(T).
        if (string.IsNullOrWhiteSpace(ConfigJson))
            return default;
        try
        {
            return JsonSerializer.Deserialize(ConfigJson, metadataTypeInfo);
        }
        catch (JsonException)
        {
            // Malformed JSON yields default(T), matching ManagedCertificate.
            return default;
        }
    }

    /// <summary>See <see cref="ManagedCertificate.ParseCatalogueSnapshotJson"/>.</summary>
    public T? ParseCatalogueSnapshotJson<
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors | DynamicallyAccessedMemberTypes.PublicProperties)] T>(
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> metadataTypeInfo)
    {
        if (string.IsNullOrWhiteSpace(CatalogueSnapshotJson))
            return default;
        try
        {
            return JsonSerializer.Deserialize(CatalogueSnapshotJson, metadataTypeInfo);
        }
        catch (JsonException)
        {
            return default;
        }
    }
}

/// <summary>
/// Domains and Certificates are ignored by JSON so they stay out of the serialized settings; they
/// are filled in memory.
/// </summary>
public sealed class CertificatesConfig
{
    [System.Text.Json.Serialization.JsonIgnore]
    public List<ManagedDNSDomain> Domains { get; set; } = new();

    /// <summary>
    /// The key is a string while the value also has an int Id; the key is set by whatever fills the
    /// dictionary.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Dictionary<string, ManagedCertificate> Certificates { get; set; } = new();

    public string DNSProvider { get; set; } = "cloudflare";
    /// <summary>Default ACME directory <c>default=true</c> for the stack.</summary>
    public int? DefaultProviderId { get; set; }
    /// <summary>
    /// Default RSA bit length for newly minted ACME private keys. Value must be 2048 or 4096.
    /// </summary>
    public int AcmeCertificatePrivateKeyBitLength { get; set; } = 2048;
}

public sealed class WebServerConfig
{
    /// <summary>
    /// Default listening port, used when the settings do not override it.
    /// </summary>
    public int Port { get; set; } = 5101;
    /// <summary>
    /// UiPath is ignored by JSON, so it must be set at runtime rather than read from stored
    /// settings.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string UiPath { get; set; } = string.Empty;
    public string AcmeChallengeRootPath { get; set; } = "_acme-challenge";
    /// <summary>
    /// Baseline PostgreSQL command timeout (seconds) for operations not overridden elsewhere. Default 15s.
    /// </summary>
    public int DatabaseCommandTimeoutSeconds { get; set; } = 15;
    /// <summary>
    /// When true, call EF <c>Database.MigrateAsync</c> on the startup connection before the main pool accepts traffic.
    /// When false, apply schema via migration bundle or manual SQL aligned with package migrations.
    /// </summary>
    public bool AutoMigrateOnStartup { get; set; } = true;
}
