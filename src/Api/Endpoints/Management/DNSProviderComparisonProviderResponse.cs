using AlreLio.Api;
using AlreLio.DomainRegistration;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>Read-only comparison of alrelio and DNS server data for a managed hosted zone.</summary>
/// <param name="ProviderId">DNS provider the comparison was run against.</param>
/// <param name="ProviderType">BIND or ArvanCloud.</param>
/// <param name="Name">Provider display name.</param>
/// <param name="ServerAddress">Configured provider address.</param>
/// <param name="Records">Comparison rows from alrelio declarations and server readback.</param>
public sealed record DNSProviderComparisonProviderResponse(
    Guid ProviderId,
    string ProviderType,
    string Name,
    string ServerAddress,
    DNSProviderComparisonRecordResponse[] Records);
