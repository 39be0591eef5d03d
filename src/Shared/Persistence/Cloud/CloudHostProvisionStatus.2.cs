/*
 * Provisioning states of a cloud host, numbered 0 through 4 starting from Pending.
 */
namespace AlreLio.Shared.Persistence.Cloud;

public enum CloudHostProvisionStatus
{
    Pending = 0,
    FilesStaged = 1,
    CommandRunning = 2,
    Succeeded = 3,
    Failed = 4
}
