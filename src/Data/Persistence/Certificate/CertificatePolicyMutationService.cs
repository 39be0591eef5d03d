/*
 * Creates, reads, updates and soft-deletes certificate policies, and adds, lists and removes
 * grants that link a policy to an agent group. Every public method opens its own database context
 * from the injected factory and disposes it before returning. Entities handed back therefore
 * outlive the context that loaded them, and later changes to them are not saved. A missing policy,
 * group or grant raises InvalidOperationException instead of returning null. Optional text inputs
 * pass through TrimOrNull, so blank strings are stored as null and other strings are stored
 * trimmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Certificate;

public sealed class CertificatePolicyMutationService : ICertificatePolicyMutationService
{
    /// <summary>
    /// The only state the service holds; it is shared by all calls, while each call gets a fresh
    /// context from it.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> dbFactory;

    public CertificatePolicyMutationService(IDbContextFactory<AlreLioDbContext> dbFactory)
    {
        this.dbFactory = dbFactory;
    }

    public async Task<CertificatePolicyEntity> AddAsync(
        string name,
        CertificatePolicyActionKind allowedActions,
        string? primaryDNSNameExact,
        string? DNSNamePattern,
        Guid? idDNSDomain,
        bool wildcardAllowed,
        CertificateKeySourceKind keySource,
        CertificateKeyCustodyKind keyCustody,
        CertificateKeyAlgorithmKind keyAlgorithm,
        Guid? idCaProfile,
        string? subjectOrganization = null,
        string? subjectOrganizationalUnit = null,
        string? subjectLocality = null,
        string? subjectState = null,
        string? subjectCountry = null,
        string? subjectCommonName = null,
        CancellationToken ct = default)
    {
        // Only the name is validated. A whitespace-only name fails, and a valid name is stored
        // trimmed.
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Name is required.", nameof(name));
        }

        await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // New policies start enabled at priority 100, and Description is left unset. Text inputs
        // are normalised, so "  " becomes null and " a.test " becomes "a.test".
        CertificatePolicyEntity policy = new CertificatePolicyEntity
        {
            Id = Guid.NewGuid(),
            Name = name.Trim(),
            Enabled = true,
            Priority = 100,
            AllowedActions = allowedActions,
            PrimaryDNSNameExact = TrimOrNull(primaryDNSNameExact),
            DNSNamePattern = TrimOrNull(DNSNamePattern),
            IdDNSDomain = idDNSDomain,
            WildcardAllowed = wildcardAllowed,
            KeySource = keySource,
            KeyCustody = keyCustody,
            KeyAlgorithm = keyAlgorithm,
            IdCaProfile = idCaProfile,
            SubjectOrganization = TrimOrNull(subjectOrganization),
            SubjectOrganizationalUnit = TrimOrNull(subjectOrganizationalUnit),
            SubjectLocality = TrimOrNull(subjectLocality),
            SubjectState = TrimOrNull(subjectState),
            SubjectCountry = TrimOrNull(subjectCountry),
            SubjectCommonName = TrimOrNull(subjectCommonName)
        };

        db.CertificatePolicies.Add(policy);
        // Saving is what persists the policy. The Id is generated before the save, so the returned
        // object already carries it.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return policy;
    }

    public async Task<CertificatePolicyEntity> GetAsync(Guid id, CancellationToken ct = default)
    {
        await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The result is loaded without tracking and serves only as a read result, not for saving
        // changes.
        CertificatePolicyEntity? e = await db.CertificatePolicies.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id, ct).ConfigureAwait(false);
        if (e is null)
        {
            throw new InvalidOperationException("Certificate policy was not found.");
        }

        return e;
    }

    public async Task<IReadOnlyList<CertificatePolicyEntity>> ListAsync(CancellationToken ct = default)
    {
        await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Results come highest priority first, with ties broken by name. For example, (100,"b"),
        // (200,"z") and (100,"a") come back as z, a, b.
        return await db.CertificatePolicies.AsNoTracking()
            .OrderByDescending(p => p.Priority)
            .ThenBy(p => p.Name)
            .ToListAsync(ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// This is a partial update. A null argument keeps the stored value. The DNS text arguments
    /// behave differently: a blank string clears the field, while null keeps it. The two ids use
    /// separate clear flags, because null already means keep. The subject fields change only when
    /// applyCsrSubjectDefaults is true.
    /// </summary>
    public async Task<CertificatePolicyEntity> UpdateAsync(
        Guid id,
        string? name,
        string? description,
        bool? enabled,
        int? priority,
        CertificatePolicyActionKind? allowedActions,
        string? primaryDNSNameExact,
        string? DNSNamePattern,
        Guid? idDNSDomain,
        bool? wildcardAllowed,
        CertificateKeySourceKind? keySource,
        CertificateKeyCustodyKind? keyCustody,
        CertificateKeyAlgorithmKind? keyAlgorithm,
        Guid? idCaProfile,
        bool clearCaProfile,
        bool clearIdDNSDomain,
        string? subjectOrganization = null,
        string? subjectOrganizationalUnit = null,
        string? subjectLocality = null,
        string? subjectState = null,
        string? subjectCountry = null,
        string? subjectCommonName = null,
        bool applyCsrSubjectDefaults = false,
        CancellationToken ct = default)
    {
        await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The policy is loaded with tracking so that the assignments below are detected and
        // written by SaveChangesAsync.
        CertificatePolicyEntity? policy = await db.CertificatePolicies.FirstOrDefaultAsync(p => p.Id == id, ct).ConfigureAwait(false);
        if (policy is null)
        {
            throw new InvalidOperationException("Certificate policy was not found.");
        }

        // A blank name is ignored rather than clearing the field, which keeps the name non-empty
        // as AddAsync requires.
        if (!string.IsNullOrWhiteSpace(name))
        {
            policy.Name = name.Trim();
        }

        if (description is not null)
        {
            // Unlike the name, a blank description clears the stored value, while null leaves it
            // unchanged.
            policy.Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        }

        if (enabled is not null)
        {
            policy.Enabled = enabled.Value;
        }

        if (priority is not null)
        {
            policy.Priority = priority.Value;
        }

        if (allowedActions is not null)
        {
            policy.AllowedActions = allowedActions.Value;
        }

        // Passing "" clears the exact name through TrimOrNull, while null skips the assignment
        // entirely.
        if (primaryDNSNameExact is not null)
        {
            policy.PrimaryDNSNameExact = TrimOrNull(primaryDNSNameExact);
        }

        if (DNSNamePattern is not null)
        {
            policy.DNSNamePattern = TrimOrNull(DNSNamePattern);
        }

        // The clear flag takes precedence. If clearIdDNSDomain is true and an id is also passed,
        // null is stored.
        if (clearIdDNSDomain)
        {
            policy.IdDNSDomain = null;
        }
        else if (idDNSDomain is not null)
        {
            policy.IdDNSDomain = idDNSDomain;
        }

        if (wildcardAllowed is not null)
        {
            policy.WildcardAllowed = wildcardAllowed.Value;
        }

        if (keySource is not null)
        {
            policy.KeySource = keySource.Value;
        }

        if (keyCustody is not null)
        {
            policy.KeyCustody = keyCustody.Value;
        }

        if (keyAlgorithm is not null)
        {
            policy.KeyAlgorithm = keyAlgorithm.Value;
        }

        // This follows the same rule as the DNS domain: clearCaProfile wins over a supplied
        // idCaProfile.
        if (clearCaProfile)
        {
            policy.IdCaProfile = null;
        }
        else if (idCaProfile is not null)
        {
            policy.IdCaProfile = idCaProfile;
        }

        // All six subject fields are overwritten together, so any argument left at its default
        // null clears that field.
        if (applyCsrSubjectDefaults)
        {
            policy.SubjectOrganization = TrimOrNull(subjectOrganization);
            policy.SubjectOrganizationalUnit = TrimOrNull(subjectOrganizationalUnit);
            policy.SubjectLocality = TrimOrNull(subjectLocality);
            policy.SubjectState = TrimOrNull(subjectState);
            policy.SubjectCountry = TrimOrNull(subjectCountry);
            policy.SubjectCommonName = TrimOrNull(subjectCommonName);
        }

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return policy;
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        CertificatePolicyEntity? e = await db.CertificatePolicies.FirstOrDefaultAsync(p => p.Id == id, ct).ConfigureAwait(false);
        if (e is null)
        {
            throw new InvalidOperationException("Certificate policy was not found.");
        }

        // This is a soft delete. The row stays in place and DeletedAt records the current UTC
        // time. The policy's grants are not removed here.
        e.DeletedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task GrantAsync(Guid agentGroupId, Guid policyId, CancellationToken ct = default)
    {
        await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The checks run in a fixed order: group, then policy, then duplicate pair. When several
        // problems exist, the first failing check decides the message.
        if (!await db.AgentGroups.AnyAsync(g => g.Id == agentGroupId, ct).ConfigureAwait(false))
        {
            throw new InvalidOperationException("Agent group was not found.");
        }

        if (!await db.CertificatePolicies.AnyAsync(p => p.Id == policyId, ct).ConfigureAwait(false))
        {
            throw new InvalidOperationException("Certificate policy was not found.");
        }

        // The duplicate check ignores expiry, so an existing expired grant for the same pair still
        // blocks a new one.
        if (await db.CertificatePolicyGrants.AnyAsync(g => g.IdAgentGroup == agentGroupId && g.IdCertificatePolicy == policyId, ct).ConfigureAwait(false))
        {
            throw new InvalidOperationException("This agent group already has a grant for this policy.");
        }

        // ExpiresAtUtc is not assigned here. A grant whose expiry is null counts as active
        // indefinitely in ActiveGrantsForAgent.
        CertificatePolicyGrantEntity grant = new CertificatePolicyGrantEntity
        {
            Id = Guid.NewGuid(),
            IdAgentGroup = agentGroupId,
            IdCertificatePolicy = policyId,
            CreatedAtUtc = DateTime.UtcNow
        };

        db.CertificatePolicyGrants.Add(grant);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<CertificatePolicyGrantEntity>> ListGrantsAsync(Guid policyId, CancellationToken ct = default)
    {
        await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // A policy that does not exist throws, while an existing policy with no grants yields an
        // empty list.
        if (!await db.CertificatePolicies.AnyAsync(p => p.Id == policyId, ct).ConfigureAwait(false))
        {
            throw new InvalidOperationException("Certificate policy was not found.");
        }

        // The grant's group is loaded with it so callers can read the group, and the list is
        // ordered by group name.
        return await db.CertificatePolicyGrants.AsNoTracking()
            .Include(g => g.AgentGroup)
            .Where(g => g.IdCertificatePolicy == policyId)
            .OrderBy(g => g.AgentGroup.Name)
            .ToListAsync(ct)
            .ConfigureAwait(false);
    }

    public async Task RevokeGrantAsync(Guid policyId, Guid grantId, CancellationToken ct = default)
    {
        await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The grant must belong to the given policy. A valid grant id under a different policy is
        // reported as not found.
        CertificatePolicyGrantEntity? entity = await db.CertificatePolicyGrants
            .FirstOrDefaultAsync(g => g.Id == grantId && g.IdCertificatePolicy == policyId, ct)
            .ConfigureAwait(false);
        if (entity is null)
        {
            throw new InvalidOperationException("Policy grant was not found.");
        }

        // Unlike DeleteAsync for policies, this removes the grant row outright.
        db.CertificatePolicyGrants.Remove(entity);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Null, empty and whitespace-only input all return null, and any other input is returned
    /// trimmed at both ends.
    /// </summary>
    private static string? TrimOrNull(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
