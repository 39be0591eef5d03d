/*
 * Holds one cloud task's id and stage, together with the provider, credential, image template,
 * instance, region and disk size that the task concerns.
 */
using AlreLio.Shared.Persistence.Cloud;

namespace AlreLio.Shared.Api.Cloud;

public sealed class ClaimCloudHostProvisionResponse
{
    public Guid TaskId { get; set; }
    public CloudTaskStage Stage { get; set; }
    public string ProviderSlug { get; set; } = string.Empty;
    public Guid CredentialId { get; set; }
    public Guid ImageTemplateId { get; set; }
    public string CloudInstanceId { get; set; } = string.Empty;
    public string Region { get; set; } = string.Empty;
    public int DiskGb { get; set; }
}
