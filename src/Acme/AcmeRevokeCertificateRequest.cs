namespace AlreLio.Acme;

/// <summary>
/// Parameters for RFC 8555 revokeCert.
/// </summary>
public sealed class AcmeRevokeCertificateRequest
{
	/// <summary>
	/// Only the first certificate in the PEM is revoked.
	/// </summary>
	public required string CertificatePem { get; init; }
	public string? Email { get; init; }
	public required bool UseStaging { get; init; }
	/// <summary>RFC 5280 reason code (0 = unspecified).</summary>
	public int? Reason { get; init; }
}

/// <summary>
/// Result of ACME certificate revocation.
/// </summary>
public sealed record AcmeRevokeCertificateOutcome(bool Succeeded, string? ErrorMessage)
{
	public static AcmeRevokeCertificateOutcome Ok() => new(true, null);

	public static AcmeRevokeCertificateOutcome Fail(string errorMessage) => new(false, errorMessage);
}
