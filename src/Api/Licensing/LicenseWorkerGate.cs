/*
 * Answers whether background DNS, certificate and Atlas work may run, each as an async check
 * paired with a synchronous variant. Each async method treats a null checker as allowed and
 * otherwise returns that checker's answer for its product. Each synchronous method returns the
 * bool that SyncOverAsync.Run produces from the matching async method, passing the same checker
 * and token through.
 */
using AlreLio.Shared.Hosting;

namespace AlreLio.Api.Licensing;

/// <summary>
/// Decides whether licensed background work (DNS, certificates, Atlas) should run.
/// Without a registered checker the work is allowed.
/// </summary>
public static class LicenseWorkerGate
{
    public static async Task<bool> IsDNSWorkAllowedAsync(
        IAlreLioLicenseChecker? checker,
        CancellationToken cancellationToken = default)
    {
        // A null checker lets the work go ahead rather than skipping it.
        if (checker is null)
            return true;

        // ConfigureAwait(false) keeps the continuation off any captured synchronization context,
        // which matters because the synchronous variants wait on this task.
        return await checker.IsDNSLicensedAsync(cancellationToken).ConfigureAwait(false);
    }

    public static bool IsDNSWorkAllowed(
        IAlreLioLicenseChecker? checker,
        CancellationToken cancellationToken = default)
    {
        // The token is passed through unchanged, so the checker sees the same cancellation as an
        // async caller would.
        return SyncOverAsync.Run(() => IsDNSWorkAllowedAsync(checker, cancellationToken));
    }

    public static async Task<bool> IsCertificateWorkAllowedAsync(
        IAlreLioLicenseChecker? checker,
        CancellationToken cancellationToken = default)
    {
        if (checker is null)
            return true;

        return await checker.IsCertificateLicensedAsync(cancellationToken).ConfigureAwait(false);
    }

    public static bool IsCertificateWorkAllowed(
        IAlreLioLicenseChecker? checker,
        CancellationToken cancellationToken = default)
    {
        return SyncOverAsync.Run(() => IsCertificateWorkAllowedAsync(checker, cancellationToken));
    }

    public static async Task<bool> IsAtlasWorkAllowedAsync(
        IAlreLioLicenseChecker? checker,
        CancellationToken cancellationToken = default)
    {
        if (checker is null)
            return true;

        return await checker.IsAtlasLicensedAsync(cancellationToken).ConfigureAwait(false);
    }

    public static bool IsAtlasWorkAllowed(
        IAlreLioLicenseChecker? checker,
        CancellationToken cancellationToken = default)
    {
        return SyncOverAsync.Run(() => IsAtlasWorkAllowedAsync(checker, cancellationToken));
    }
}
