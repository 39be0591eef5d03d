/*
 * Carries a single suggested system name for a prospective tenant.
 */
namespace AlreLio.Models;

public class ProspectiveTenantSystemNameSuggestion
{
    public string SystemName { get; set; }
}
