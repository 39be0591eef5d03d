/*
 * Translates coordinator product state into the feature flags and per-product alert banners the
 * management UI shows. Feature flags ask the coordinator per product slug, with Atlas also gated
 * on licensing being configured and Password always off. Alerts always cover DNS and certificates;
 * when licensing is configured, they also include Atlas and a fixed "not licensed" alert for
 * Password. The file also declares the records describing a revalidation task's payload.
 */
using Aurora.Licensing.ClientSDK;
using AlreLio.Shared.Licensing;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>Maps hub licensing coordinator state to management UI entitlements and alert banners.</summary>
internal static class LicensingStatusMapper
{
    /// <summary>
    /// Dns and Certificates come straight from the coordinator whether or not licensing is
    /// configured.
    /// </summary>
    internal static LicensingEnabledFeatures MapEnabledFeatures(
        IHubLicenseValidationCoordinator coordinator,
        bool licensingConfigured)
        => new()
        {
            Dns = coordinator.IsProductEnabled("alrelio-dns"),
            Certificates = coordinator.IsProductEnabled("alrelio-certificate"),
            Atlas = licensingConfigured && coordinator.IsProductEnabled("alrelio-atlas"),
            Password = false,
        };

    internal static LicensingProductAlertsResponse MapProductAlerts(
        IHubLicenseValidationCoordinator coordinator,
        bool licensingConfigured)
    {
        // Atlas and Password are left unset in this response.
        if (!licensingConfigured)
        {
            return new LicensingProductAlertsResponse
            {
                Dns          = MapAlert(coordinator.GetProductStatus("alrelio-dns")),
                Certificates = MapAlert(coordinator.GetProductStatus("alrelio-certificate")),
            };
        }

        return new LicensingProductAlertsResponse
        {
            Dns          = MapAlert(coordinator.GetProductStatus("alrelio-dns")),
            Certificates = MapAlert(coordinator.GetProductStatus("alrelio-certificate")),
            Atlas        = MapAlert(coordinator.GetProductStatus("alrelio-atlas")),
            Password     = MapShellProductNotLicensed("Password"),
        };
    }

    /// <summary>
    /// The Password alert is built without asking the coordinator, so it always reports
    /// NotLicensed.
    /// </summary>
    private static LicensingProductAlertResponse MapShellProductNotLicensed(string productLabel)
        => new()
        {
            Kind    = "NotLicensed",
            Message = $"{productLabel} is not licensed on this hub. Activate a subscription from Licensing.",
        };

    /// <summary>
    /// Kind carries the enum member name as a string, and AlertKind None produces no alert object
    /// at all.
    /// </summary>
    private static LicensingProductAlertResponse? MapAlert(HubLicenseProductStatus status)
    {
        if (status.AlertKind == HubLicenseAlertKind.None)
        {
            return null;
        }

        return new LicensingProductAlertResponse
        {
            Kind             = status.AlertKind.ToString(),
            Message          = status.AlertMessage,
            LastValidatedUtc = status.LastValidatedUtc,
            GraceEndsAtUtc   = status.GraceEndsAtUtc,
            NextRefreshDueUtc = status.NextRefreshDueUtc,
            ValidUntilUtc     = status.ValidUntilUtc,
        };
    }
}

public sealed record LicensingRevalidateProductSummary(string ProductSlug, string Phase);

public sealed record LicensingRevalidateTaskPayload(
    string Trigger,
    int BindingCount,
    IReadOnlyList<LicensingRevalidateProductSummary> Products,
    bool ServerValidationSucceeded);
