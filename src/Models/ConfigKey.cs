/*
 * A config store key record, holding whether it is secret and who last modified it and when.
 */
namespace AlreLio.Models;

public class ConfigKey
{
    public Guid Id { get; set; }
    public required string Name { get; set; }
    public bool IsSecret { get; set; }
    public Guid ConfigStoreId { get; set; }
    public required User LastModifiedByUser { get; set; }
    public required string LastModifiedOn { get; set; }
}
