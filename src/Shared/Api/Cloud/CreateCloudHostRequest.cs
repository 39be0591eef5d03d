namespace AlreLio.Shared.Api.Cloud;

public sealed class CreateCloudHostRequest
{
    public string ProviderSlug { get; set; } = string.Empty;
    public Guid CredentialId { get; set; }
    public Guid ImageTemplateId { get; set; }
    public string Region { get; set; } = string.Empty;
    public string MachineType { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Null and an empty dictionary are distinct values here; null means the client sent no tags.
    /// </summary>
    public Dictionary<string, string>? Tags { get; set; }
    /// <summary>
    /// Used as sent, including zero or negative values; when the field is omitted from the JSON the
    /// initializer leaves 20.
    /// </summary>
    public int DiskGb { get; set; } = 20;
    public CreateCloudHostNetworkSettingsRequest? NetworkSettings { get; set; }

    /// <summary>Files written via the guest agent after the VM reaches running state.</summary>
    public List<CloudHostFileSpec>? Files { get; set; }

    /// <summary>Full cloud-init document (#cloud-config ...) or script; executed as the post-boot command.</summary>
    public string? UserData { get; set; }
}
