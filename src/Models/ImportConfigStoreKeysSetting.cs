/*
 * Input for importing keys: a source connection string, a label filter and the target store.
 */
namespace AlreLio.Models;

public class ImportConfigStoreKeysSetting
{
    public required string StoreConnectionString { get; set; }
    public required string LabelFilter { get; set; }
    public Guid ConfigStoreId { get; set; }
}
