namespace AlreLio.Hosting;

/// <summary>
/// Startup-time worker wiring and runtime product → worker mapping.
/// </summary>
public interface ILicensedBackgroundWorkRegistry
{
    /// <summary>Workers that start whenever the host is running.</summary>
    IReadOnlyList<LicensedWorkerEntry> AlwaysOnWorkers { get; }

    /// <summary>Distinct product slugs of the registered licensed workers.</summary>
    IReadOnlyList<string> LicensedProductSlugs { get; }

    /// <summary>
    /// Returns the worker entries registered under the given product slug.
    /// </summary>
    IReadOnlyList<LicensedWorkerEntry> GetWorkersForProduct(string productSlug);
}
