/*
 * Holds the name of an application listed for a tenant.
 */
namespace AlreLio.Models;

public class TenantApplication
{
    public string Name { get; set; }
}
