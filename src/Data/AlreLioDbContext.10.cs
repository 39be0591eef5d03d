/*
 * Maps the certificate, DNS record and task entities onto snake_case PostgreSQL tables, setting
 * column names, length limits, enum-to-text converters, defaults, indexes and relationships on the
 * EF Core model builders passed in. A design-time factory builds the same context from a resolved
 * PostgreSQL connection string so EF Core tooling can create migrations without starting the
 * application.
 */
using AlreLio.Data.Configuration;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace AlreLio.Data;

public sealed partial class AlreLioDbContext : DbContext
{
	/// <summary>
	/// Certificates are soft-deleted through deleted_at, and the query filter at the end hides
	/// those rows from every query on this entity unless query filters are explicitly ignored.
	/// </summary>
	private void ConfigureCertificate(EntityTypeBuilder<CertificateEntity> e)
	{
		e.ToTable("certificate");
		e.HasKey(x => x.Id);
		e.Property(x => x.Id).HasColumnName("id");
		e.Property(x => x.IdCertificateRequest).HasColumnName("id_certificate_request");
		e.Property(x => x.IdAgent).HasColumnName("id_agent");
		e.Property(x => x.IdManagedCertificate).HasColumnName("id_managed_certificate");
		e.Property(x => x.PrimaryDNSName).HasColumnName("primary_dns_name").HasMaxLength(512).IsRequired();
		e.Property(x => x.KeySource).HasColumnName("key_source").HasConversion(keySourceConverter).HasMaxLength(32).IsRequired();
		e.Property(x => x.KeyAlgorithm).HasColumnName("key_algorithm").HasConversion(keyAlgorithmConverter).HasMaxLength(32).IsRequired();
		e.Property(x => x.CertificateThumbprintSha256).HasColumnName("certificate_thumbprint_sha256").HasMaxLength(128);
		e.Property(x => x.CsrPublicKeyThumbprintSha256).HasColumnName("csr_public_key_thumbprint_sha256").HasMaxLength(128);
		e.Property(x => x.IssuedSubjectJson).HasColumnName("issued_subject_json");
		e.Property(x => x.NotBeforeUtc).HasColumnName("not_before").IsRequired();
		e.Property(x => x.NotAfterUtc).HasColumnName("not_after").IsRequired();
		e.Property(x => x.StorageRelativePath).HasColumnName("storage_relative_path").HasMaxLength(1024).IsRequired();
		e.Property(x => x.CreatedAtUtc).HasColumnName("created_at").IsRequired();
		e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
		// The status is stored as text through the converter, and rows inserted without a value
		// get Active as their database default.
		e.Property(x => x.OperationalStatusKind).HasColumnName("status_kind").HasConversion(operationalStatusConverter).HasMaxLength(32).HasDefaultValue(CertificateOperationalStatusKind.Active).IsRequired();
		e.Property(x => x.IdSuccessorCertificate).HasColumnName("id_successor_certificate");
		e.Property(x => x.SuccessorKind).HasColumnName("successor_kind").HasConversion(successorKindConverter).HasMaxLength(16);
		e.Property(x => x.IdPredecessorCertificate).HasColumnName("id_predecessor_certificate");
		e.Property(x => x.IdPendingReplacementRequest).HasColumnName("id_pending_replacement_request");
		e.Property(x => x.ScheduledRevokeAtUtc).HasColumnName("scheduled_revoke_at");
		e.Property(x => x.PendingRevocationReason).HasColumnName("pending_revocation_reason").HasMaxLength(1024);
		e.Property(x => x.RekeyRevokeAttemptCount).HasColumnName("rekey_revoke_attempt_count").HasDefaultValue(0);
		e.Property(x => x.RekeyNextRevokeAttemptAtUtc).HasColumnName("rekey_next_revoke_attempt_at");
		e.Property(x => x.RekeyErrorMessage).HasColumnName("rekey_error_message").HasMaxLength(2048);
		e.Property(x => x.RekeyStartedAtUtc).HasColumnName("rekey_started_at");
		// A unique index on the request id allows at most one certificate per certificate request,
		// which the one-to-one relationship below relies on.
		e.HasIndex(x => x.IdCertificateRequest).IsUnique();
		e.HasIndex(x => new { x.IdAgent, x.PrimaryDNSName, x.DeletedAt });
		// This filtered unique index allows only one live certificate in the pending rekey
		// issuance state per agent and DNS name; other states may repeat. The filter is raw SQL
		// against column names and stored text, so it only matches if the status converter writes
		// exactly 'pending_rekey_issuance'.
		e.HasIndex(x => new { x.IdAgent, x.PrimaryDNSName })
			.IsUnique()
			.HasFilter("deleted_at IS NULL AND status_kind = 'pending_rekey_issuance'");
		// Deleting the certificate request also deletes its certificate.
		e.HasOne(x => x.CertificateRequest)
			.WithOne()
			.HasForeignKey<CertificateEntity>(x => x.IdCertificateRequest)
			.OnDelete(DeleteBehavior.Cascade);
		e.HasOne(x => x.Agent)
			.WithMany()
			.HasForeignKey(x => x.IdAgent)
			.OnDelete(DeleteBehavior.Cascade);
		// Deleting a managed certificate leaves the certificate in place and clears its link.
		e.HasOne(x => x.ManagedCertificate)
			.WithMany()
			.HasForeignKey(x => x.IdManagedCertificate)
			.OnDelete(DeleteBehavior.SetNull);
		// The successor and predecessor links point back into this same table and are many-to-one,
		// so several certificates may name the same successor or predecessor; deleting the target
		// clears the link.
		e.HasOne(x => x.SuccessorCertificate)
			.WithMany()
			.HasForeignKey(x => x.IdSuccessorCertificate)
			.OnDelete(DeleteBehavior.SetNull);
		e.HasOne(x => x.PredecessorCertificate)
			.WithMany()
			.HasForeignKey(x => x.IdPredecessorCertificate)
			.OnDelete(DeleteBehavior.SetNull);
		e.HasQueryFilter(x => x.DeletedAt == null);
	}

	/// <summary>
	/// No query filter is set here, so records with deleted_at filled in are still returned by
	/// ordinary queries.
	/// </summary>
	private void ConfigureDNSRecord(EntityTypeBuilder<DNSRecordEntity> e)
	{
		e.ToTable("dns_record");
		e.HasKey(x => x.Id);
		e.Property(x => x.Id).HasColumnName("id");
		e.Property(x => x.IdDNSDomain).HasColumnName("dns_domain_id");
		e.Property(x => x.Name).HasColumnName("name").HasMaxLength(512).IsRequired();
		e.Property(x => x.RecordType).HasColumnName("record_type").HasMaxLength(32).IsRequired();
		e.Property(x => x.Content).HasColumnName("content").HasMaxLength(4096).IsRequired();
		e.Property(x => x.Priority).HasColumnName("priority");
		e.Property(x => x.TtlSeconds).HasColumnName("ttl_seconds");
		e.Property(x => x.Origin).HasColumnName("origin").HasConversion(DNSRecordOriginConversion)
			.HasMaxLength(16)
			.IsRequired();
		// The property maps to source_provider_id, so raw SQL must use that column name.
		e.Property(x => x.IdDNSProvider).HasColumnName("source_provider_id");
		e.Property(x => x.CreatedAt).HasColumnName("created_at");
		e.Property(x => x.UpdatedAt).HasColumnName("updated_at");
		e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
		// Indexes
		e.HasIndex(x => x.IdDNSDomain);
		e.HasIndex(x => x.IdDNSProvider);
		// This composite index is not unique, so identical records within a domain can coexist; it
		// speeds lookups that match on all five fields.
		e.HasIndex(x => new { x.IdDNSDomain, x.Name, x.RecordType, x.Content, x.Priority });
	}

	private void ConfigureTask(EntityTypeBuilder<AlreLioTaskEntity> e)
	{
		e.ToTable("task");
		e.HasKey(x => x.Id);
		e.Property(x => x.Id).HasColumnName("id");
		e.Property(x => x.TaskType).HasColumnName("task_type").HasMaxLength(64).IsRequired();
		// The status is stored as text limited to 16 characters, so every value the converter
		// writes must fit that length.
		e.Property(x => x.Status).HasColumnName("status")
			.HasConversion(taskStatusConversion)
			.HasMaxLength(16)
			.IsRequired();
		e.Property(x => x.RequestedBy).HasColumnName("requested_by").HasMaxLength(256).IsRequired();
		e.Property(x => x.PayloadJson).HasColumnName("payload_json").IsRequired();
		e.Property(x => x.PreviousStateJson).HasColumnName("previous_state_json");
		e.Property(x => x.CreatedAt).HasColumnName("created_at");
		e.Property(x => x.StartedAt).HasColumnName("started_at");
		// Tasks keep an optional earliest execution time in the execute_after column.
		e.Property(x => x.ExecuteAfterUtc).HasColumnName("execute_after");
		e.Property(x => x.CompletedAt).HasColumnName("completed_at");
		e.Property(x => x.ErrorMessage).HasColumnName("error_message").HasMaxLength(4096);
		e.Property(x => x.CorrelationId).HasColumnName("correlation_id").HasMaxLength(64);
		e.HasIndex(x => x.CreatedAt);
		e.HasIndex(x => x.TaskType);
	}
}

// Design-time factory for migrations
public sealed class AlreLioDesignTimeDbContextFactory : IDesignTimeDbContextFactory<AlreLioDbContext>
{
	/// <summary>
	/// EF Core tooling calls this when creating migrations; args is not used, and the connection
	/// string comes only from the resolver.
	/// </summary>
	public AlreLioDbContext CreateDbContext(string[] args)
	{
		var cs = PostgresConnectionStringResolver.Resolve();
		var options = new DbContextOptionsBuilder<AlreLioDbContext>()
			.UseNpgsql(cs, npgsql =>
			{
				// Split queries load included collections in separate SQL statements instead of
				// one large join.
				npgsql.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery);
			})
			.Options;
		return new AlreLioDbContext(options);
	}
}
