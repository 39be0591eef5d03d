/*
 * Turns the licensing coordinator's binding and product snapshots into one pass/fail "server
 * validation" status for Settings. It returns null when licensing is not configured, and reports
 * failure when the hub has no bindings. Otherwise it checks that the DNS and certificate products
 * each have a healthy binding and counts bindings that are suspended or in grace with a failure
 * reason, then picks one of three responses: clean success, success with a warning, or failure.
 * The attempt times come from the latest binding timestamp, and the next validation time is the
 * earliest refresh due. BuildFailureDetail supplies the text for the failure case.
 */
using Aurora.Licensing.ClientSDK;
using AlreLio.Shared.Licensing;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>Builds the Settings “server validation” status from persisted licensing bindings.</summary>
internal static class LicensingServerValidationMapper
{
    internal static LicensingServerValidationResponse? Map(
        IHubLicenseValidationCoordinator coordinator,
        bool licensingConfigured)
    {
        if (!licensingConfigured)
        {
            return null;
        }

        var now = DateTime.UtcNow;
        var bindingStatuses = coordinator.GetBindingStatusSnapshot();
        // Keeps every product that is not Unlicensed, plus Unlicensed products that still have a
        // binding with the same slug; this list is used only to pick the failing product in the
        // last branch.
        var products = coordinator.GetStatusSnapshot()
            .Where(s => s.Phase != HubLicenseOperationalPhase.Unlicensed
                || bindingStatuses.Any(b => string.Equals(b.ProductSlug, s.ProductSlug, StringComparison.Ordinal)))
            .ToList();

        // An empty binding list counts as failure even though product snapshots may exist.
        if (bindingStatuses.Count == 0)
        {
            return new LicensingServerValidationResponse
            {
                Succeeded      = false,
                Detail         = "No active licenses on this hub.",
            };
        }

        // Per binding, the last validation time is used, falling back to the grace start; with
        // none at all, DefaultIfEmpty yields DateTime's default value, which later `!= default`
        // checks turn into null.
        var latestAttempt = bindingStatuses
            .Select(s => s.LastValidatedUtc ?? s.GraceStartedUtc)
            .Where(d => d.HasValue)
            .Select(d => d!.Value)
            .DefaultIfEmpty()
            .Max();

        var nextValidation = bindingStatuses
            .Select(s => s.NextRefreshDueUtc)
            .Where(d => d.HasValue)
            .Select(d => d!.Value)
            .DefaultIfEmpty()
            .Min();
        // With no refresh due on any binding, the next validation falls back to the current time,
        // so NextValidationUtc is never the default date.
        if (nextValidation == default)
        {
            nextValidation = now;
        }

        var licensedProducts = new[]
        {
            "alrelio-dns",
            "alrelio-certificate",
        };

        // A product with no binding rows counts as healthy; e.g. a single Active DNS binding gives
        // DNS true and certificate zero rows, so also true.
        var allHealthy = licensedProducts.All(product =>
        {
            var rows = bindingStatuses
                .Where(b => string.Equals(b.ProductSlug, product, StringComparison.Ordinal))
                .ToList();
            if (rows.Count == 0)
            {
                return true;
            }

            return rows.Any(b => b.Phase is
                HubLicenseOperationalPhase.Active or
                HubLicenseOperationalPhase.GracePeriodActive);
        });

        // Plain grace with a default failure reason is not counted; only suspended bindings and
        // grace bindings carrying a failure reason are.
        var unlicensedOrInvalid = bindingStatuses.Count(b =>
            b.Phase == HubLicenseOperationalPhase.Suspended
            || (b.Phase == HubLicenseOperationalPhase.GracePeriodActive && b.FailureReasonKind != default));

        if (allHealthy && unlicensedOrInvalid == 0)
        {
            // If no binding was ever validated, the value falls back to latestAttempt, which may
            // be a grace start time.
            var lastSuccess = bindingStatuses
                .Where(s => s.LastValidatedUtc.HasValue)
                .Select(s => s.LastValidatedUtc!.Value)
                .DefaultIfEmpty(latestAttempt)
                .Max();

            return new LicensingServerValidationResponse
            {
                Succeeded          = true,
                LastAttemptUtc     = lastSuccess != default ? lastSuccess : null,
                NextValidationUtc  = nextValidation,
                GraceEndsAtUtc     = null,
                Detail             = null,
            };
        }

        // Every licensed product is still served, so the result stays successful but carries a
        // warning with the count.
        if (allHealthy && unlicensedOrInvalid > 0)
        {
            return new LicensingServerValidationResponse
            {
                Succeeded         = true,
                LastAttemptUtc    = latestAttempt != default ? latestAttempt : null,
                NextValidationUtc = nextValidation,
                GraceEndsAtUtc    = null,
                Detail            = $"{unlicensedOrInvalid} license(s) on this hub could not be revalidated. Review the Licensing table.",
            };
        }

        // Reached only when some licensed product has bindings but none Active or in grace; if no
        // product snapshot is in grace or suspended, failingProduct is null and the generic
        // unreachable message is used.
        var failingProduct = products.FirstOrDefault(p => p.Phase is
            HubLicenseOperationalPhase.GracePeriodActive or HubLicenseOperationalPhase.Suspended);

        var graceEndsAtUtc = failingProduct?.GraceEndsAtUtc;
        var detail = BuildFailureDetail(failingProduct)
                     ?? "The licensing server could not be reached. Try again or contact support.";

        // The grace start is preferred over the last validation time because it marks when
        // revalidation began failing.
        var lastAttemptUtc = failingProduct?.GraceStartedUtc
            ?? failingProduct?.LastValidatedUtc
            ?? latestAttempt;

        return new LicensingServerValidationResponse
        {
            Succeeded         = false,
            LastAttemptUtc    = lastAttemptUtc != default ? lastAttemptUtc : null,
            NextValidationUtc = nextValidation,
            GraceEndsAtUtc    = graceEndsAtUtc,
            Detail            = detail,
        };
    }

    /// <summary>
    /// Returns null for a null product; grace and suspended phases get fixed text with the
    /// product's display label, and any other phase uses AlertMessage, which may itself be null and
    /// so trigger the caller's fallback.
    /// </summary>
    private static string? BuildFailureDetail(HubLicenseProductStatus? failing)
    {
        if (failing is null)
        {
            return null;
        }

        var label = AlreLioProductSlugs.DisplayLabel(failing.ProductSlug);
        if (failing.Phase == HubLicenseOperationalPhase.GracePeriodActive)
        {
            return $"{label} license could not be revalidated with the licensing server.";
        }

        if (failing.Phase == HubLicenseOperationalPhase.Suspended)
        {
            return $"{label} license could not be revalidated with the licensing server. Services are disabled.";
        }

        return failing.AlertMessage;
    }
}
