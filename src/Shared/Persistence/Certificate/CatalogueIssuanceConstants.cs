/*
 * Holds the fixed name and identifier used to attribute issuance performed by the catalogue.
 */
namespace AlreLio.Shared.Persistence.Certificate;

public static class CatalogueIssuanceConstants
{
    public const string CatalogueAgentName = "AlreLio catalogue";
    public static readonly Guid CatalogueAgentId = new("7c4e8f12-3b6a-4d9e-8f01-2a5c9e7b4d31");
}
