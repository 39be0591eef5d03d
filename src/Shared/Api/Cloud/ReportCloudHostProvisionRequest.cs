using AlreLio.Shared.Persistence.Cloud;

namespace AlreLio.Shared.Api.Cloud;

public sealed class ReportCloudHostProvisionRequest
{
    /// <summary>
    /// Nullable, so a report can come before any instance id exists.
    /// </summary>
    public string? CloudInstanceId { get; set; }
    public bool Success { get; set; }
    /// <summary>
    /// Only meaningful when Success is false; it refers to a position in the host's Files list.
    /// </summary>
    public int? FailedFileIndex { get; set; }
    public string? Message { get; set; }

    /// <summary>
    /// Label identifying the failing step, or <c>HotConfig</c> when a hot-config change failed.
    /// </summary>
    public CloudTaskLabel? FailedLabel { get; set; }

    public string? PublicIp { get; set; }
    public string? PrivateIp { get; set; }
}
