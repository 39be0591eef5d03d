/*
 * Contract for one pass that checks certificates and renews them.
 */
namespace AlreLio.Core.Renewal;

public interface ICertificateRenewalCycleService
{
    void CheckAndRenewCertificates(CancellationToken cancellationToken = default);
}
