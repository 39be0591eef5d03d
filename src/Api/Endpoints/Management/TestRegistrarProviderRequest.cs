/*
 * Request body for testing a registrar provider; ServerAddress, ApiKey, TestDnsName and ProviderId
 * may be null.
 */
namespace AlreLio.Api.Endpoints.Management;

public sealed record TestRegistrarProviderRequest(
   string ProviderType,
   string ResellerUsername,
   string EnvironmentKind,
   string? ServerAddress,
   string? ApiKey,
   string? TestDnsName,
   Guid? ProviderId);
