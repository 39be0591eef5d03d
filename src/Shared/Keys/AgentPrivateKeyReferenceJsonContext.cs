/*
 * Supplies a source-generated JSON context (snake_case, indented) for AgentPrivateKeyReference,
 * and derives a key reference file path from a key output path.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Keys;

[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    WriteIndented = true)]
[JsonSerializable(typeof(AgentPrivateKeyReference))]
public sealed partial class AgentPrivateKeyReferenceJsonContext : JsonSerializerContext
{
}

public static class AgentPrivateKeyReferencePath
{
    public static string Normalize(string keyOutputPath)
    {
        if (string.IsNullOrWhiteSpace(keyOutputPath))
            throw new ArgumentException("Key output path is required.", nameof(keyOutputPath));

        if (AgentPrivateKeyReference.IsKeyReferencePath(keyOutputPath))
            return keyOutputPath;

        // A case-insensitive .key suffix is replaced, so agent.KEY becomes agent.keyref. Any other
        // name gets the suffix appended, so agent.pem becomes agent.pem.keyref.
        if (keyOutputPath.EndsWith(".key", StringComparison.OrdinalIgnoreCase))
        {
            var stem = keyOutputPath[..^4];
            return stem + ".keyref";
        }

        return keyOutputPath + ".keyref";
    }
}
