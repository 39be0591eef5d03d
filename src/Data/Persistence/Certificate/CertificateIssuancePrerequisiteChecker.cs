/*
 * Checks before issuance that the parent DNS zone of a requested host name is managed by the
 * catalogue. It returns a user-facing reason string when issuance must stop, and null when it may
 * proceed.
 */
namespace AlreLio.Data.Persistence.Certificate;

using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Validates catalogue prerequisites before certificate issuance completes.
/// </summary>
public static class CertificateIssuancePrerequisiteChecker
{
	/// <summary>
	/// Returns a user-facing message when DNS registration cannot proceed because the DNS domain is not control-managed.
	/// </summary>
	public static async Task<string?> TryGetUnmanagedDNSDomainDenyReasonAsync(
		AppConfig config,
		IDbContextFactory<AlreLioDbContext> dbFactory,
		string? primaryDNSName,
		CancellationToken ct = default)
	{
		if (string.IsNullOrWhiteSpace(primaryDNSName))
		{
			return "PrimaryDNSName is required.";
		}

		string trimmed = primaryDNSName.Trim();
		string? parentZone = CertificateSubjectRequestBuilder.InferParentZoneName(trimmed);
		// A null parent zone means the name has no usable parent, which is reported as an invalid
		// hostname.
		if (parentZone is null)
		{
			return $"\"{trimmed}\" is not a valid hostname for certificate issuance.";
		}

		CertificateSubjectRequest subject = CertificateSubjectRequestBuilder.FromPrimaryDNSName(config, trimmed);
		// If the subject builder already linked the name to a DNS domain id, no database lookup is
		// needed.
		if (subject.IdDNSDomain.HasValue)
		{
			return null;
		}

		AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
		try
		{
			// Otherwise, a case-insensitive match of the inferred parent zone against DNSDomains
			// names counts as managed.
			if (await db.DNSDomains.AsNoTracking().AnyAsync(
				d => d.DNSName.ToLower() == parentZone.ToLower(),
				ct).ConfigureAwait(false))
			{
				return null;
			}
		}
		finally
		{
			await db.DisposeAsync();
		}

		// This point is reached only when neither check found a managed domain.
		return
			$"AlreLio does not manage DNS domain \"{parentZone}\" (required for \"{trimmed}\"). " +
			"Add that domain in the DNS/Certificates catalogue before requesting issuance or granting a policy to an agent group that includes this agent.";
	}
}
