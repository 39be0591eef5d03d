namespace AlreLio.Configuration;

/// <summary>
/// Immutable Aurora licensing settings resolved from conf for a single operation.
/// </summary>
public sealed class AlreLioLicensingOptions
{
    public string? AuthBaseUrl { get; init; }

    /// <summary>
    /// Whitespace-only URLs count as not configured.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(AuthBaseUrl);
}
