using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Keys;

/// <summary>
/// AOT-safe source-generated JSON context for <see cref="TpmWrappedDiskSidecar"/>.
/// Property naming follows <c>JsonNamingPolicy.CamelCase</c>.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(TpmWrappedDiskSidecar))]
internal sealed partial class TpmWrappedDiskSidecarJsonContext : JsonSerializerContext;
