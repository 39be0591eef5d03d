/*
 * A tenant's configuration entry: key, value, tags, secrecy flag, and the owning tenant and store.
 */
namespace AlreLio.Models;

public class TenantConfig
{
    public string Key { get; set; }
    public string Value { get; set; }
    public string[] Tags { get; set; }
    public Guid TenantId { get; set; }
    public Guid ConfigStoreId { get; set; }
    public bool IsSecret { get; set; }
}
