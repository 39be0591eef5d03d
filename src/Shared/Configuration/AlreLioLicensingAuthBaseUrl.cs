namespace AlreLio.Shared.Configuration;

public static class AlreLioLicensingAuthBaseUrl
{
    public const string ProductionEntitlementsHost = "entitlements.licensing.example";

    public const string ProductionAuthBaseUrl = "https://entitlements.licensing.example";

    /// <summary>
    /// Production hosts always use <see cref="ProductionAuthBaseUrl"/>. Testing hosts may override with <c>authBaseUrl</c> in conf.
    /// </summary>
    public static string? Resolve(string? confAuthBaseUrl, bool isTestingHost)
    {
        // Only testing hosts read the conf value; a blank value gives null, not the production
        // URL.
        if (isTestingHost)
        {
            return NormalizeConfUrl(confAuthBaseUrl);
        }

        // Production ignores any configured value.
        return ProductionAuthBaseUrl;
    }

    private static string? NormalizeConfUrl(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
