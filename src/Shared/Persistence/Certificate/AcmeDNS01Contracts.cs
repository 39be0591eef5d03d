/*
 * Shared contract for ACME DNS-01 challenges: an internal route and token header constant, plus an
 * interface that publishes and removes challenge validation records.
 */
namespace AlreLio.Shared.Persistence.Certificate;

public static class AcmeDNS01InternalRoutes
{
	public const string DNS01 = "/v1/api/internal/acme/dns-01";
	public const string TokenHeaderName = "X-Acme-Dns-Token";
}

public interface IAcmeDNS01ChallengePresenter
{
	Task PresentAsync(
		string parentDNSName,
		string challengeDomain,
		string validation,
		CancellationToken ct = default);

	Task CleanupAsync(
		string parentDNSName,
		string challengeDomain,
		string validation,
		CancellationToken ct = default);
}
