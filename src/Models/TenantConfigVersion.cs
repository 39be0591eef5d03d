/*
 * Optional platform, release and configuration version strings for a tenant's configuration.
 */
namespace AlreLio.Models;

public class TenantConfigVersion
{
    public string? PlatformVersion { get; set; }
    public string? ReleaseVersion { get; set; }
    public string? ConfigurationVersion { get; set; }
}
