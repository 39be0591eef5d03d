/*
 * Signs and checks agent HTTP requests with RSA. A sender hashes the body with ComputeBodySha256,
 * fills an AgentRequestSignatureEnvelope, signs its canonical payload with Sign and sends the
 * envelope through SerializeHeader as the X-Agent-Signature value. A receiver reverses this with
 * TryParseHeader and checks it with Verify against the agent's public key. Both sides must build
 * byte-identical canonical payloads, so the field formats on each side have to match exactly.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AlreLio.Shared.Crypto;

public static class AgentRequestSignature
{
    public const string HeaderName = "X-Agent-Signature";
    public static readonly TimeSpan MaxSkew = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Returns "sha256:" followed by 64 lowercase hex characters. An empty body still yields the
    /// digest of zero bytes, not an empty string.
    /// </summary>
    public static string ComputeBodySha256(ReadOnlySpan<byte> body)
    {
        var hash = SHA256.HashData(body);
        return "sha256:" + Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Uses RSA with PKCS#1 v1.5 padding over SHA-256. SignatureBase64 is not part of the canonical
    /// payload, so the envelope may carry an empty signature while it is being signed.
    /// </summary>
    public static string Sign(RSA key, AgentRequestSignatureEnvelope envelope)
    {
        var payload = Encoding.UTF8.GetBytes(envelope.BuildCanonicalPayload());
        var sig = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Convert.ToBase64String(sig);
    }

    public static bool Verify(RSA publicKey, AgentRequestSignatureEnvelope envelope)
    {
        var payload = Encoding.UTF8.GetBytes(envelope.BuildCanonicalPayload());
        // A signature that was missing from the header was parsed as an empty string, which
        // decodes to zero bytes and fails verification. Text that is not Base64 throws
        // FormatException here instead of returning false.
        var sig = Convert.FromBase64String(envelope.SignatureBase64);
        return publicKey.VerifyData(payload, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// The header value is Base64 of UTF-8 JSON, the exact inverse of SerializeHeader. Any
    /// malformed part returns false with a user-facing error. Only FormatException and
    /// JsonException are caught.
    /// </summary>
    public static bool TryParseHeader(string? headerValue, out AgentRequestSignatureEnvelope? envelope, out string? error)
    {
        envelope = null;
        error = null;
        if (string.IsNullOrWhiteSpace(headerValue))
        {
            error = "Request signature is required.";
            return false;
        }

        try
        {
            var raw = Encoding.UTF8.GetString(Convert.FromBase64String(headerValue.Trim()));
            var dto = JsonSerializer.Deserialize<AgentRequestSignatureEnvelopeDto>(
                raw,
                AgentRequestSignatureJsonContext.Default.AgentRequestSignatureEnvelopeDto);
            if (dto is null)
            {
                error = "Request signature is invalid.";
                return false;
            }

            // Nil GUIDs are rejected for both the agent id and the nonce, so an all-zero id never
            // reaches the signature check.
            if (!Guid.TryParse(dto.AgentId, out var agentId) || agentId == Guid.Empty)
            {
                error = "Request signature agent id is invalid.";
                return false;
            }

            if (!Guid.TryParse(dto.Nonce, out var nonce) || nonce == Guid.Empty)
            {
                error = "Request signature nonce is invalid.";
                return false;
            }

            // RoundtripKind keeps the UTC or offset marker written by the "O" format in
            // SerializeHeader, so ToUniversalTime below leaves an already-UTC value unchanged.
            if (!DateTime.TryParse(
                    dto.Timestamp,
                    null,
                    DateTimeStyles.RoundtripKind,
                    out var timestampUtc))
            {
                error = "Request signature timestamp is invalid.";
                return false;
            }

            // Missing text fields become empty strings rather than null, so BuildCanonicalPayload
            // can join them without null checks. Their content is not validated here.
            envelope = new AgentRequestSignatureEnvelope
            {
                AgentId = agentId,
                TimestampUtc = timestampUtc.ToUniversalTime(),
                Nonce = nonce,
                Method = dto.Method ?? string.Empty,
                Path = dto.Path ?? string.Empty,
                BodySha256 = dto.BodySha256 ?? string.Empty,
                SignatureBase64 = dto.Signature ?? string.Empty,
            };
            return true;
        }
        catch (FormatException)
        {
            error = "Request signature is invalid.";
            return false;
        }
        catch (JsonException)
        {
            error = "Request signature is invalid.";
            return false;
        }
    }

    public static string SerializeHeader(AgentRequestSignatureEnvelope envelope)
    {
        var dto = new AgentRequestSignatureEnvelopeDto
        {
            AgentId = envelope.AgentId.ToString("D"),
            Timestamp = envelope.TimestampUtc.ToString("O"),
            Nonce = envelope.Nonce.ToString("D"),
            Method = envelope.Method,
            Path = envelope.Path,
            BodySha256 = envelope.BodySha256,
            Signature = envelope.SignatureBase64,
        };
        var json = JsonSerializer.Serialize(
            dto,
            AgentRequestSignatureJsonContext.Default.AgentRequestSignatureEnvelopeDto);
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
    }
}

internal sealed class AgentRequestSignatureEnvelopeDto
{
    [System.Text.Json.Serialization.JsonPropertyName("agentId")]
    public string? AgentId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("timestamp")]
    public string? Timestamp { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("nonce")]
    public string? Nonce { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("method")]
    public string? Method { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("path")]
    public string? Path { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("bodySha256")]
    public string? BodySha256 { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("signature")]
    public string? Signature { get; init; }
}

public sealed class AgentRequestSignatureEnvelope
{
    public required Guid AgentId { get; init; }
    public required DateTime TimestampUtc { get; init; }
    public required Guid Nonce { get; init; }
    public required string Method { get; init; }
    public required string Path { get; init; }
    public required string BodySha256 { get; init; }
    public required string SignatureBase64 { get; init; }

    /// <summary>
    /// Joins six fields with a newline: agent id, round-trip timestamp, nonce, upper-cased method,
    /// path and body digest. For example, method "post" is signed as "POST", so callers may pass
    /// either case. Path and digest are signed verbatim and must match byte for byte.
    /// </summary>
    public string BuildCanonicalPayload()
    {
        return string.Join(
            '\n',
            AgentId.ToString("D"),
            TimestampUtc.ToString("O"),
            Nonce.ToString("D"),
            Method.ToUpperInvariant(),
            Path,
            BodySha256);
    }
}
