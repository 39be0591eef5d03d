/*
 * Describes, as versioned JSON, a database encryption key whose bytes are wrapped by a TPM key,
 * and writes or reads that description through a generated System.Text.Json context. Reading
 * reports most problems as a false return with a short message.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Keys;

/// <summary>
/// On-disk metadata for a database encryption key whose material is encrypted by the TPM identity key.
/// </summary>
public sealed class TpmWrappedDiskSidecar
{
    public const int CurrentVersion = 1;

    [JsonPropertyName("version")]
    public int Version { get; init; } = CurrentVersion;

    [JsonPropertyName("storage")]
    public string Storage { get; init; } = "tpm_wrapped_disk";

    [JsonPropertyName("objectLabel")]
    public string ObjectLabel { get; init; } = "";

    [JsonPropertyName("wrapKeyLabel")]
    public string WrapKeyLabel { get; init; } = "alrelio-dek-wrap";

    [JsonPropertyName("wrappedDek")]
    public string WrappedDekBase64 { get; init; } = "";

    [JsonPropertyName("algorithm")]
    public string Algorithm { get; init; } = "rsa_2048";

    [JsonPropertyName("isIdentityKey")]
    public bool IsIdentityKey { get; init; }

    public static void Write(string path, TpmWrappedDiskSidecar sidecar)
    {
        var json = JsonSerializer.Serialize(sidecar, TpmWrappedDiskSidecarJsonContext.Default.TpmWrappedDiskSidecar);
        // Replaces the whole file on each write.
        File.WriteAllText(path, json);
    }

    public static bool TryRead(string path, out TpmWrappedDiskSidecar? sidecar, out string? error)
    {
        sidecar = null;
        error = null;
        if (!File.Exists(path))
        {
            error = "TPM-wrapped disk sidecar is missing.";
            return false;
        }

        try
        {
            var json = File.ReadAllText(path);
            sidecar = JsonSerializer.Deserialize(json, TpmWrappedDiskSidecarJsonContext.Default.TpmWrappedDiskSidecar);
            // A JSON null literal yields null here, and any version other than 1 is rejected.
            if (sidecar is null || sidecar.Version != CurrentVersion)
            {
                error = "TPM-wrapped disk sidecar is invalid.";
                return false;
            }

            return true;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            error = "TPM-wrapped disk sidecar could not be read.";
            return false;
        }
    }
}
