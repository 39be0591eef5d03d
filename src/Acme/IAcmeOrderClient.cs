namespace AlreLio.Acme;

/// <summary>
/// Native ACME issuance and revocation; failures come back as outcomes rather than exceptions.
/// </summary>
public interface IAcmeOrderClient
{
	Task<AcmeOrderOutcome> IssueAsync(AcmeOrderIssueRequest request, CancellationToken cancellationToken = default);

	Task<AcmeRevokeCertificateOutcome> RevokeAsync(AcmeRevokeCertificateRequest request, CancellationToken cancellationToken = default);
}
