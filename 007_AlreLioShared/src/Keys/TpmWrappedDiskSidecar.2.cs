using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Keys;

/// <summary>
/// Metadata written next to a TPM2-wrapped age private key on disk.
/// AOT-safe: paired with <see cref="TpmWrappedDiskSidecarJsonContext"/> via a source-generated <c>JsonSerializerContext</c>.
/// </summary>
public sealed record TpmWrappedDiskSidecar
{
    /// <summary>
    /// Defaults to 0 when the field is absent from the JSON, so readers see a missing version as 0.
    /// </summary>
    public int Version { get; init; }

    public string Storage { get; init; } = string.Empty;

    public string ObjectLabel { get; init; } = string.Empty;

    public string WrapKeyLabel { get; init; } = string.Empty;

    /// <summary>
    /// The JSON name is fixed here, so renaming the property does not change the file key; existing
    /// sidecars keep reading as "wrappedDek".
    /// </summary>
    [JsonPropertyName("wrappedDek")]
    public string WrappedDekBase64 { get; init; } = string.Empty;

    public string Algorithm { get; init; } = string.Empty;

    /// <summary>
    /// Absent in the JSON reads as false.
    /// </summary>
    public bool IsIdentityKey { get; init; }
}

/// <summary>
/// AOT-safe source-generated JSON context for <see cref="TpmWrappedDiskSidecar"/>.
/// Property naming follows <c>JsonNamingPolicy.CamelCase</c>.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(TpmWrappedDiskSidecar))]
internal sealed partial class TpmWrappedDiskSidecarJsonContext : JsonSerializerContext;
