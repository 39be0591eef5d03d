/*
 * A config store with its internal name and display name.
 */
namespace AlreLio.Models;

public class ConfigStore
{
    public Guid Id { get; set; }
    public required string Name { get; set; }
    public required string DisplayName { get; set; }
}
