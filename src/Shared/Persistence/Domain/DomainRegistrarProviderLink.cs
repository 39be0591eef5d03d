/*
 * Links a domain to a registrar provider, with the provider's type, name and environment kind.
 */
namespace AlreLio.Shared.Persistence.Domain
{
    public sealed record DomainRegistrarProviderLink(
        Guid DomainId,
        Guid ProviderId,
        string ProviderType,
        string Name,
        string EnvironmentKind);
}
