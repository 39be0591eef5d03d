/*
 * Records that make up the PKI dashboard summary, plus IssuanceRequirements derived from a
 * certificate request. IssuanceRequirementsBuilder.Build normalizes the primary name and SANs and
 * flags a wildcard from those names. It inspects the CSR's public key for ECC and passes the EV
 * and custom-approver flags through unchanged from the caller.
 */
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

public sealed record PkiDashboardKpiMetric(
	string Key,
	string Label,
	int Value,
	PkiDashboardMetricTrend? Trend,
	string? StatusKind,
	IReadOnlyList<int> SparklineValues);

public sealed record PkiDashboardIssuanceDayPoint(
	DateOnly Date,
	int IssuedCount,
	int RenewedCount);

public sealed record PkiDashboardIssuanceSeries(
	IReadOnlyList<PkiDashboardIssuanceDayPoint> DailyPoints,
	int TotalIssuedCount,
	int TotalRenewedCount,
	string PeriodChangeLabel,
	string PeriodLabel);

public sealed record PkiDashboardHealthCheck(
	string Key,
	string Label,
	string StatusKind);

public sealed record PkiDashboardHealthSummary(
	int Score,
	string RatingLabel,
	IReadOnlyList<PkiDashboardHealthCheck> Checks);

public sealed record PkiDashboardCapability(
	string Key,
	string Label,
	string Description,
	string StatusKind,
	string RouteArea,
	string IconId);

public sealed record PkiDashboardRoadmapItem(
	string Title,
	string Description,
	string StatusKind);

public sealed record PkiDashboardActivityItem(
	string Kind,
	string Message,
	string ResourceLabel,
	DateTime OccurredAtUtc);

public sealed record PkiDashboardTopCaItem(
	string Name,
	int IssuedCount,
	int SharePercent);

public sealed record PkiDashboardSummary(
	IReadOnlyList<PkiDashboardKpiMetric> Kpis,
	PkiDashboardIssuanceSeries IssuanceSeries,
	PkiDashboardHealthSummary Health,
	IReadOnlyList<PkiDashboardCapability> Capabilities,
	IReadOnlyList<PkiDashboardRoadmapItem> RoadmapItems,
	IReadOnlyList<PkiDashboardRoadmapItem> RoadmapHighlights,
	IReadOnlyList<PkiDashboardActivityItem> RecentActivity,
	IReadOnlyList<PkiDashboardTopCaItem> TopIssuingCas);

public sealed class IssuanceRequirements
{
	public bool RequiresWildcard { get; init; }
	public bool RequiresEcc { get; init; }
	public bool RequiresEv { get; init; }
	public bool RequiresCustomApproverFlow { get; init; }
}

public static class IssuanceRequirementsBuilder
{
	public static IssuanceRequirements Build(
		string primaryDNSName,
		IReadOnlyList<string> subjectAlternativeNames,
		string csrPem,
		bool requiresEv = false,
		bool requiresCustomApproverFlow = false)
	{
		if (string.IsNullOrWhiteSpace(primaryDNSName))
			throw new ArgumentException("Primary DNS name is required.", nameof(primaryDNSName));

		// Names are trimmed before the wildcard test, so ' *.example.com' still counts, and blank
		// SANs are dropped. For example, primary 'example.com' with SANs ['*.example.com', ' ']
		// gives two names and RequiresWildcard true.
		var names = new List<string>(1 + subjectAlternativeNames.Count) { primaryDNSName.Trim() };
		foreach (var san in subjectAlternativeNames)
		{
			if (!string.IsNullOrWhiteSpace(san))
				names.Add(san.Trim());
		}

		// The wildcard match is an ordinal '*.' prefix test only, so '*example.com' or
		// 'a.*.example.com' does not set it.
		return new IssuanceRequirements
		{
			RequiresWildcard = names.Any(n => n.StartsWith("*.", StringComparison.Ordinal)),
			RequiresEcc = DetectEccFromCsr(csrPem),
			RequiresEv = requiresEv,
			RequiresCustomApproverFlow = requiresCustomApproverFlow
		};
	}

	/// <summary>
	/// A blank CSR returns false, so it counts as non-ECC rather than as an error.
	/// </summary>
	private static bool DetectEccFromCsr(string csrPem)
	{
		if (string.IsNullOrWhiteSpace(csrPem))
			return false;

		try
		{
			var request = System.Security.Cryptography.X509Certificates.CertificateRequest
				.LoadSigningRequestPem(csrPem, System.Security.Cryptography.HashAlgorithmName.SHA256);
			// The key algorithm OID is compared with two elliptic-curve identifiers; an RSA key or
			// a missing OID gives false.
			var oid = request.PublicKey.Oid?.Value;
			return oid == "1.2.840.10045.2.1"
				|| oid == "1.3.132.1.12";
		}
		catch
		{
			// The bare catch means any parse failure falls back to a text search for EC key or
			// parameter PEM markers; a CSR block without them gives false.
			return csrPem.Contains("EC PUBLIC KEY", StringComparison.Ordinal)
				|| csrPem.Contains("BEGIN EC PARAMETERS", StringComparison.Ordinal);
		}
	}
}
