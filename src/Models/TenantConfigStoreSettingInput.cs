/*
 * Update payload carrying a batch of name-value settings for one tenant and config store, plus the
 * modifying user and timestamp.
 */
namespace AlreLio.Models;

public class TenantConfigStoreSettingInput
{
    public required List<ConfigStoreSettingItem> ConfigStoreSettings { get; set; }
    public Guid TenantId { get; set; }
    public Guid ConfigStoreId { get; set; }
    public required User LastModifiedByUser { get; set; }
    public required string LastModifiedOn { get; set; }
}

public class ConfigStoreSettingItem
{
    public required string Name { get; set; }
    public required string Value { get; set; }
}
