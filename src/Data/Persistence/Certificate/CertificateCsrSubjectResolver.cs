/*
 * Resolves the subject fields and public-key description used when registering an issued
 * certificate's DNS name. For a request, it decrypts the stored CSR PEM through the key management
 * core and inspects it. If that fails, it asks the policy evaluator whether issuance is allowed
 * and merges the policy's subject defaults with per-request overrides. For a bare DNS name, it
 * finds the newest request for that name and tries three sources in order: a submitted CSR
 * carrying more than a common name, then the issued certificate's subject, then the policy path.
 * Each lookup creates its own context from the factory and disposes it in a finally block.
 */
namespace AlreLio.Data.Persistence.Certificate;

using System.Security.Cryptography.X509Certificates;
using AlreLio.Kmc;
using AlreLio.Shared.Certificate;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Resolves the CSR subject for issued-certificate DNS-domain registration: submitted CSR first, then server policy defaults.
/// </summary>
public sealed class CertificateCsrSubjectResolver : ICertificateCsrSubjectResolver
{
	private readonly IDbContextFactory<AlreLioDbContext> dbFactory;
	private readonly IKeyManagementCore kmc;
	private readonly Shared.Persistence.Certificate.IPolicyEvaluator policyEvaluator;

	/// <summary>
	/// Creates resolver instance.
	/// </summary>
	public CertificateCsrSubjectResolver(
		IDbContextFactory<AlreLioDbContext> dbFactory,
		IKeyManagementCore kmc,
		Shared.Persistence.Certificate.IPolicyEvaluator policyEvaluator)
	{
		this.dbFactory = dbFactory;
		this.kmc = kmc;
		this.policyEvaluator = policyEvaluator;
	}

	/// <summary>
	/// Picks a non-CN subject from an encrypted CSR secret, or builds one from policy defaults when inline CSR is absent.
	/// </summary>
	public async Task<CsrSubjectResolution?> ResolveForRequestAsync(
		CertificateRequestEntity request,
		CancellationToken ct = default)
	{
		// Passing true means a missing, vanished or unparsable CSR falls through to the policy
		// path instead of returning null.
		return await this.ResolveForRequestCoreAsync(request, true, ct).ConfigureAwait(false);
	}

	/// <summary>
	/// With fallBackToPolicy false this returns null when no usable CSR exists, so the DNS-name
	/// path can try the issued certificate before the policy.
	/// </summary>
	private async Task<CsrSubjectResolution?> ResolveForRequestCoreAsync(
		CertificateRequestEntity request,
		bool fallBackToPolicy,
		CancellationToken ct)
	{
		if (request.IdCsrSecret.HasValue)
		{
			AlreLioDbContext db = await this.dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
			EncryptedSecretEntity? secret;

			try
			{
				Guid csrSecretId = request.IdCsrSecret!.Value;
				secret = await db.EncryptedSecrets.AsNoTracking().FirstOrDefaultAsync(
					s => s.Id == csrSecretId,
					ct).ConfigureAwait(false);
			}
			finally
			{
				// The context is released right after the row lookup, before decryption and
				// parsing.
				await db.DisposeAsync();
			}

			if (secret is not null)
			{
				string csrPem = AlreLio.Data.Persistence.Dns.EncryptedSecretFactory.DecryptUtf8(secret, this.kmc);
				// An unparsable CSR is treated like a missing one, and the error output is
				// discarded.
				if (CsrSubjectInspector.TryInspect(csrPem, out CsrSubjectInspection inspection, out _))
				{
					return new CsrSubjectResolution(
						inspection.Subject,
						"submitted_csr",
						inspection.PublicKey);
				}
			}
		}

		if (!fallBackToPolicy)
		{
			return null;
		}

		CsrSubjectResolution? fromPolicy = await this.ResolveFromRequestPolicyAsync(request, ct).ConfigureAwait(false);
		return fromPolicy;
	}

	/// <summary>
	/// Resolves subject metadata for DNS registration when only an issued certificate DNS name is available.
	/// </summary>
	public async Task<CsrSubjectResolution?> ResolveForPrimaryDNSNameAsync(
		string? primaryDNSName,
		X509Certificate2? issuedCertificate = null,
		CancellationToken ct = default)
	{
		if (string.IsNullOrWhiteSpace(primaryDNSName))
		{
			return null;
		}

		AlreLioDbContext db = await this.dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
		try
		{
			// The name is trimmed and both sides lowercased. When several requests share the name,
			// only the one with the latest CreatedAtUtc is used.
			CertificateRequestEntity? latestRequest = await db.CertificateRequests.AsNoTracking()
				.Where(r => r.PrimaryDNSName.ToLower() == primaryDNSName.Trim().ToLower())
				.OrderByDescending(r => r.CreatedAtUtc)
				.FirstOrDefaultAsync(ct).ConfigureAwait(false);

			if (latestRequest is not null)
			{
				CsrSubjectResolution? fromSubmission = await this.ResolveForRequestCoreAsync(latestRequest, false, ct).ConfigureAwait(false);
				// A CSR whose only non-blank subject field is the CN is skipped, so a fuller
				// subject from the issued certificate can win.
				if (fromSubmission is not null && HasSubjectBeyondCommonName(fromSubmission.Subject))
				{
					return fromSubmission;
				}
			}

			if (issuedCertificate is not null)
			{
				CsrSubjectFields? fromIssued = ParseIssuedCertificateSubject(issuedCertificate);
				if (fromIssued is not null)
				{
					CsrPublicKeyInfo keyInfo = DescribeIssuedCertificatePublicKey(issuedCertificate);
					return new CsrSubjectResolution(
						fromIssued,
						"issued_certificate",
						keyInfo);
				}
			}

			// Policy is the last resort and needs a request, because the evaluation uses its agent
			// id and names.
			if (latestRequest is not null)
			{
				return await this.ResolveFromRequestPolicyAsync(latestRequest, ct).ConfigureAwait(false);
			}

			return null;
		}
		finally
		{
			await db.DisposeAsync();
		}
	}

	private async Task<CsrSubjectResolution?> ResolveFromRequestPolicyAsync(
		CertificateRequestEntity request,
		CancellationToken ct)
	{
		IReadOnlyList<string> subjectAlternativeNames = CertificateAuthorityOrchestrator.ParseSubjectAlternativeNames(
			request.SubjectAlternativeNamesJson);

		Shared.Persistence.Certificate.CertificateSubjectRequest subjectRequest = new Shared.Persistence.Certificate.CertificateSubjectRequest
		{
			PrimaryDNSName = request.PrimaryDNSName,
			SubjectAlternativeNames = subjectAlternativeNames,
		};

		Shared.Persistence.Certificate.PolicyDecision decision = await this.policyEvaluator
			.EvaluateAsync(
				request.IdAgent,
				CertificatePolicyActionKind.Issue,
				subjectRequest,
				ct)
			.ConfigureAwait(false);

		// A denied decision yields null rather than bare defaults.
		if (!decision.Allowed)
		{
			return null;
		}

		CsrSubjectDefaults? overrides = CsrSubjectOverrideSerialization.Deserialize(request.CsrSubjectOverrideJson);
		ClientCsrSubjectOptions merged = ClientCsrSubjectOptions.Merge(
			decision.CsrSubjectDefaults,
			overrides,
			request.PrimaryDNSName);
		// The detail is agent_subject_overrides only when the override JSON deserializes to an
		// object with at least one field set. The public key is null because this path has no key.
		string detail = overrides?.HasAnyField == true ? "agent_subject_overrides" : "policy_defaults";

		return new CsrSubjectResolution(
			CsrSubjectInspector.FromSubjectOptions(merged),
			detail,
			null);
	}

	/// <summary>
	/// CommonName is deliberately not checked; only the other six subject fields count.
	/// </summary>
	private static bool HasSubjectBeyondCommonName(CsrSubjectFields subject)
	{
		return !string.IsNullOrWhiteSpace(subject.Organization)
			|| !string.IsNullOrWhiteSpace(subject.OrganizationalUnit)
			|| !string.IsNullOrWhiteSpace(subject.Locality)
			|| !string.IsNullOrWhiteSpace(subject.StateOrProvince)
			|| !string.IsNullOrWhiteSpace(subject.Country)
			|| !string.IsNullOrWhiteSpace(subject.EmailAddress);
	}

	private static CsrSubjectFields? ParseIssuedCertificateSubject(X509Certificate2 cert)
	{
		// The boolean result is ignored, so whatever the inspector leaves in fields is returned. A
		// null makes the caller move on to the policy path.
		CsrSubjectInspector.TryInspectFromSubjectName(cert.SubjectName.Name, out CsrSubjectFields? fields);
		return fields;
	}

	private static CsrPublicKeyInfo DescribeIssuedCertificatePublicKey(X509Certificate2 cert)
	{
		// RSA is tried first, then ECDSA. An exception from either accessor is swallowed and the
		// next kind is tried, ending in "unknown" with no size.
		try
		{
			using System.Security.Cryptography.RSA? rsa = cert.GetRSAPublicKey();
			if (rsa is not null)
			{
				// For example, a 2048-bit RSA key gives ("RSA", 2048).
				return new CsrPublicKeyInfo("RSA", rsa.KeySize);
			}
		}
		catch
		{
			// ignore
		}

		try
		{
			using System.Security.Cryptography.ECDsa? ecdsa = cert.GetECDsaPublicKey();
			if (ecdsa is not null)
			{
				return new CsrPublicKeyInfo("ECDSA", ecdsa.KeySize);
			}
		}
		catch
		{
			// ignore
		}

		return new CsrPublicKeyInfo("unknown", null);
	}

}
