/*
 * A named setting value a tenant holds for one config store, with who last modified it and when.
 */
namespace AlreLio.Models;

public class TenantConfigStoreSetting
{
    public Guid Id { get; set; }
    public required string Name { get; set; }
    public required string Value { get; set; }
    public Guid ConfigStoreId { get; set; }
    public required User LastModifiedByUser { get; set; }
    public required string LastModifiedOn { get; set; }
}
