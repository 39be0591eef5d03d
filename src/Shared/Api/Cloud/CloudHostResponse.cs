/*
 * Describes one cloud host as the API returns it. It covers the host's provider, its credential
 * and optional image template, and its cloud instance and region. It also holds the power and
 * provisioning state, network addresses, disk size, creation, deletion and rejection details, the
 * host token and the host's tasks.
 */
using AlreLio.Shared.Persistence.Cloud;

namespace AlreLio.Shared.Api.Cloud;

public sealed class CloudHostResponse
{
    public Guid Id { get; set; }
    public Guid CredentialId { get; set; }
    /// <summary>
    /// This is nullable here, unlike in the claim response, so a host can be returned without an
    /// image template.
    /// </summary>
    public Guid? ImageTemplateId { get; set; }
    public string ProviderSlug { get; set; } = string.Empty;
    public string CloudInstanceId { get; set; } = string.Empty;
    public string Region { get; set; } = string.Empty;
    public string PowerState { get; set; } = string.Empty;
    public CloudHostProvisionStatus ProvisionStatus { get; set; }
    public string? ProvisionMessage { get; set; }
    public string? PublicIp { get; set; }
    public string? PrivateIp { get; set; }
    public int DiskGb { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime? DeletedUtc { get; set; }
    public string? RejectionReason { get; set; }
    public DateTime? RejectedUtc { get; set; }
    public string HostToken { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so callers can enumerate or add tasks without a null check.
    /// </summary>
    public List<CloudHostTaskResponse> Tasks { get; set; } = [];
}
