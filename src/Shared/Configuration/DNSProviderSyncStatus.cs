/*
 * Provider sync states; None is zero and therefore the enum's default value.
 */
namespace AlreLio.Shared.Configuration;

public enum DNSProviderSyncStatus
{
  None,
  Running,
  Succeeded,
  Failed,
}
