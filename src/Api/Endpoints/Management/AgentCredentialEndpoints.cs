/*
 * Request and response records for agent credential management: credential listings with
 * fingerprints and validity times, an enrollment token, and bulk agent deletion.
 */
using Microsoft.AspNetCore.Mvc;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>
/// Issue and expiry times are always present, while revocation and supersession times are nullable.
/// </summary>
public sealed record AgentCredentialListItemResponse(
    Guid Id,
    string ThumbprintSha256,
    string PublicKeyFingerprintSha256,
    string CustodyProfile,
    DateTime IssuedAtUtc,
    DateTime NotAfterUtc,
    DateTime? RevokedAtUtc,
    DateTime? SupersededAtUtc);

public sealed record EnrollmentTokenResponse(string Token);

public sealed record BulkDeleteAgentsRequest(Guid[] AgentIds);

public sealed record BulkDeleteAgentsResponse(int DeletedCount);
