namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>CA status cache row with an optional backend reference.</summary>
public sealed record UpsertCertificateCaStateRequest(
	Guid CertificateId,
	Guid? IdCaProfileBackend,
	string ProviderKind,
	string StatusKind,
	DateTime? RevokedAtUtc,
	string? RevocationReason,
	DateTime? LastCheckedAtUtc,
	string? LastCheckError,
	DateTime? NextCheckAtUtc);

/// <summary>Result of starting a CA status refresh for a certificate.</summary>
public sealed record StartCertificateCaStatusRefreshResult(Guid CertificateId, Guid TaskId);
