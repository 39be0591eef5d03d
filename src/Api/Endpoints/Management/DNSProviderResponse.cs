/*
 * Immutable record describing a DNS provider's connection settings, credential presence and sync
 * timestamps for management responses.
 */
using System.Text.Json.Serialization;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>
/// Name and AttachedDomains default to null, so constructors may omit them.
/// </summary>
public sealed record DNSProviderResponse(
    Guid Id,
    string ProviderType,
    string ServerAddress,
    string CapabilityKind,
    int? RndcPort,
    bool HasCredential,
    string? TsigAlgorithm,
    string? TsigKeyName,
    DateTime? LastSyncAttemptAtUtc,
    DateTime? LastSyncedAtUtc,
    string SyncStatus,
    string? Name = null,
    string[]? AttachedDomains = null);
