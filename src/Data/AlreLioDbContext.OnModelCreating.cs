/*
 * Maps the program's persistence entities onto snake_case tables and columns for EF Core, setting
 * keys, length limits, required flags, indexes and what happens to dependent rows when a parent is
 * deleted. Enum-like properties are stored as short text through value converters, and some of the
 * converter helpers are shared between tables so that the same values read and write the same text
 * everywhere. Several entities use soft delete: a nullable deleted_at column, a global query
 * filter that hides those rows, and unique indexes filtered on deleted_at IS NULL so that only
 * live rows compete for uniqueness. OnModelCreating configures its own entities first and then
 * passes the same builder to two further configuration methods.
 */
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace AlreLio.Data;

public sealed partial class AlreLioDbContext : DbContext
{
    /// <summary>
    /// Writes each of the four attestation states as fixed lowercase snake_case text, for example
    /// NotRequired becomes "not_required". Any value outside the four named members, such as an
    /// integer cast to the enum, is written as "unknown" rather than throwing.
    /// </summary>
    private static string AgentAttestationStatusToDb(AgentAttestationStatusKind value) =>
        value switch
        {
            AgentAttestationStatusKind.Unknown => "unknown",
            AgentAttestationStatusKind.NotRequired => "not_required",
            AgentAttestationStatusKind.Passed => "passed",
            AgentAttestationStatusKind.Failed => "failed",
            _ => "unknown"
        };

    /// <summary>
    /// Reverses AgentAttestationStatusToDb. The string switch compares exactly and is
    /// case-sensitive, so "Passed", "PASSED" or any unlisted text all read back as Unknown. The
    /// four known strings round-trip exactly, but unrecognised text read back and saved again would
    /// be stored as "unknown".
    /// </summary>
    private static AgentAttestationStatusKind AgentAttestationStatusFromDb(string value) =>
        value switch
        {
            "unknown" => AgentAttestationStatusKind.Unknown,
            "not_required" => AgentAttestationStatusKind.NotRequired,
            "passed" => AgentAttestationStatusKind.Passed,
            "failed" => AgentAttestationStatusKind.Failed,
            _ => AgentAttestationStatusKind.Unknown
        };

    /// <summary>
    /// EF Core builds the model from this method once and caches it for the context type. Changes
    /// made here therefore take effect only in a newly built model, and the database schema must
    /// match them.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<DNSDomainEntity>(e =>
        {
            e.ToTable("dns_domain");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.DNSName).HasColumnName("dns_name").HasMaxLength(512).IsRequired();
            e.Property(x => x.Email).HasColumnName("email").HasMaxLength(512);
            e.Property(x => x.DesiredStateRevision).HasColumnName("desired_state_revision").IsRequired();
            e.Property(x => x.IdRegistrarProvider).HasColumnName("registrar_provider_id");

            // The domain name is unique across every row of the table, with no deleted_at filter.
            // Whether names that differ only in letter case count as duplicates depends on the
            // database collation.
            e.HasIndex(x => x.DNSName).IsUnique();
            e.HasIndex(x => x.IdRegistrarProvider);

            // SetNull makes hard-deleting a registrar provider clear registrar_provider_id on its
            // domains instead of deleting them. This requires the foreign key property to be
            // nullable.
            e.HasOne(x => x.RegistrarProvider)
                .WithMany()
                .HasForeignKey(x => x.IdRegistrarProvider)
                .OnDelete(DeleteBehavior.SetNull);

            // Delete child records and certificates with the DNSDomain (CASCADE)
            e.HasMany(x => x.Records)
                .WithOne(x => x.DNSDomain)
                .HasForeignKey(x => x.IdDNSDomain)
                .OnDelete(DeleteBehavior.Cascade);

            // Hard-deleting a domain also removes its certificates, in the same way as its
            // records.
            e.HasMany(x => x.Certificates)
                .WithOne(x => x.DNSDomain)
                .HasForeignKey(x => x.IdDNSDomain)
                .OnDelete(DeleteBehavior.Cascade);
        });


        modelBuilder.Entity<DNSProviderEntity>(e =>
        {
            e.ToTable("dns_provider");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            // HasConversion<string>() stores the enum member's name. Renaming a member therefore
            // leaves existing rows unreadable as that member, and every name must fit in 32
            // characters.
            e.Property(x => x.ProviderType).HasColumnName("provider_type").HasConversion<string>().HasMaxLength(32).IsRequired();
            e.Property(x => x.Name).HasColumnName("name").HasMaxLength(256);
            e.Property(x => x.ServerAddress).HasColumnName("server_address").HasMaxLength(512).IsRequired(false);
            // The converter round-trips the capability kind through the context's static
            // Persist/Parse helpers. Whatever text they produce has to fit the 16-character column
            // set just below.
            var capabilityKindConverter = new ValueConverter<DNSProviderControlCapabilityKind, string>(
                v => AlreLioDbContext.PersistProviderCapabilityKind(v),
                v => AlreLioDbContext.ParseProviderCapabilityKind(v));
            e.Property(x => x.CapabilityKind)
                .HasColumnName("capability_kind")
                .HasMaxLength(16)
                .HasConversion(capabilityKindConverter)
                .IsRequired();
            e.Property(x => x.RndcPort).HasColumnName("rndc_port");
            e.Property(x => x.TsigAlgorithm).HasColumnName("tsig_algorithm").HasMaxLength(64);
            e.Property(x => x.TsigKeyName).HasColumnName("tsig_key_name").HasMaxLength(256);
            e.Property(x => x.IdEncryptedSecret).HasColumnName("credential_secret_id");
            e.Property(x => x.LastSyncedAtUtc).HasColumnName("last_synced_at");
            e.Property(x => x.LastSyncAttemptAtUtc).HasColumnName("last_sync_attempt_at");
            // This Persist/Parse pair is also used for the registrar table's domains_sync_status,
            // so both tables store DNSProviderSyncStatus with the same text vocabulary. A change
            // to the helpers affects both columns.
            var providerSyncStatusConverter = new ValueConverter<DNSProviderSyncStatus, string>(
                v => AlreLioDbContext.PersistExternalSyncStatus(v),
                v => AlreLioDbContext.ParseExternalSyncStatus(v));
            e.Property(x => x.ExternalSyncStatus)
                .HasColumnName("external_sync_status")
                .HasMaxLength(16)
                .HasConversion(providerSyncStatusConverter)
                .IsRequired();
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");

            // Deleting the referenced encrypted secret clears credential_secret_id and leaves the
            // provider row in place.
            e.HasOne(x => x.CredentialSecret)
                .WithMany()
                .HasForeignKey(x => x.IdEncryptedSecret)
                .OnDelete(DeleteBehavior.SetNull);
            // Records sourced from a provider survive a hard delete of that provider, with
            // source_provider_id set to null.
            e.HasMany(x => x.SourcedRecords)
                .WithOne(x => x.SourceProvider)
                .HasForeignKey(x => x.IdDNSProvider)
                .OnDelete(DeleteBehavior.SetNull);

            // Soft-deleted providers are hidden from every query unless the caller uses
            // IgnoreQueryFilters. Lookups by id then return nothing for a provider whose
            // deleted_at is set.
            e.HasQueryFilter(x => x.DeletedAt == null);
        });

        modelBuilder.Entity<RegistrarProviderEntity>(e =>
        {
            e.ToTable("registrar_provider");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            // Uses the same text mapping as RegistrarProviderTypeJsonConverter, so the stored
            // value matches the type's JSON form. It must fit in 32 characters.
            e.Property(x => x.ProviderType).HasColumnName("provider_type").HasConversion(
                v => RegistrarProviderTypeJsonConverter.ToJsonValue(v),
                v => RegistrarProviderTypeJsonConverter.Parse(v)
            )
                .HasMaxLength(32).IsRequired();
            e.Property(x => x.Name).HasColumnName("name").HasMaxLength(256);
            e.Property(x => x.ResellerUsername).HasColumnName("reseller_username").HasMaxLength(256).IsRequired();
            e.Property(x => x.EnvironmentKind).HasColumnName("environment_kind").HasMaxLength(16).IsRequired();
            e.Property(x => x.ServerAddress).HasColumnName("server_address").HasMaxLength(512).IsRequired(false);
            e.Property(x => x.IdEncryptedSecret).HasColumnName("credential_secret_id");
            e.Property(x => x.LastDomainsSyncAtUtc).HasColumnName("last_domains_sync_at_utc");
            e.Property(x => x.NextDomainsSyncAtUtc).HasColumnName("next_domains_sync_at_utc");
            var registrarSyncStatusConverter = new ValueConverter<DNSProviderSyncStatus, string>(
                v => AlreLioDbContext.PersistExternalSyncStatus(v),
                v => AlreLioDbContext.ParseExternalSyncStatus(v));
            // Reads and writes through the same sync-status helpers as the provider's
            // external_sync_status column.
            e.Property(x => x.DomainsSyncStatus).HasColumnName("domains_sync_status").HasMaxLength(16).HasConversion(registrarSyncStatusConverter).IsRequired();
            e.Property(x => x.DomainsSyncError).HasColumnName("domains_sync_error").HasMaxLength(2048);
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            e.HasOne(x => x.CredentialSecret)
                .WithMany()
                .HasForeignKey(x => x.IdEncryptedSecret)
                .OnDelete(DeleteBehavior.SetNull);
            // As with DNS providers, rows with deleted_at set are excluded from queries by
            // default.
            e.HasQueryFilter(x => x.DeletedAt == null);
        });

        // The link table has its own id key instead of a composite key. This lets one
        // domain–provider pair have several rows over time: any number of soft-deleted ones, but
        // only one live row.
        modelBuilder.Entity<DNSDomainProviderLinkEntity>(join =>
        {
            join.ToTable("dns_domain_dns_provider");
            join.HasKey(l => l.Id);
            join.Property(l => l.Id).HasColumnName("id");
            join.Property(l => l.IdDNSDomain).HasColumnName("dns_domain_id");
            join.Property(l => l.IdDNSProvider).HasColumnName("dns_provider_id");
            join.Property(l => l.CreatedAt).HasColumnName("created_at").IsRequired();
            join.Property(l => l.DeletedAt).HasColumnName("deleted_at");
            // Cascade fires only on a hard delete of the domain. A soft delete sets deleted_at and
            // leaves links in place.
            join.HasOne(l => l.DNSDomain)
                .WithMany(d => d.ProviderLinks)
                .HasForeignKey(l => l.IdDNSDomain)
                .OnDelete(DeleteBehavior.Cascade);
            // Hard-deleting a provider removes its link rows, matching the cascade from the domain
            // side above.
            join.HasOne(l => l.DNSProvider)
                .WithMany(p => p.DomainLinks)
                .HasForeignKey(l => l.IdDNSProvider)
                .OnDelete(DeleteBehavior.Cascade);
            // The filter is raw SQL, so it must name the database column exactly. For example, if
            // the link between domain D and provider P is soft-deleted and later re-created, the
            // old row is outside the index and the insert succeeds. A second live row for the same
            // pair is rejected.
            join.HasIndex(l => new { l.IdDNSDomain, l.IdDNSProvider })
                .IsUnique()
                .HasFilter("deleted_at IS NULL");
            // The composite index leads with dns_domain_id and so cannot serve lookups by provider
            // alone; this index covers them.
            join.HasIndex(l => l.IdDNSProvider);
            join.HasQueryFilter(l => l.DeletedAt == null);
        });
        // Providers is the domain's provider set through the same link rows.
        modelBuilder.Entity<DNSDomainEntity>().HasMany(d => d.Providers).WithMany(p => p.Domains)
            .UsingEntity<DNSDomainProviderLinkEntity>(
                r => r.HasOne(l => l.DNSProvider).WithMany(p => p.DomainLinks).HasForeignKey(l => l.IdDNSProvider),
                l => l.HasOne(l => l.DNSDomain).WithMany(d => d.ProviderLinks).HasForeignKey(l => l.IdDNSDomain));

        // Unlike providers and certificates, this entity gets no query filter. Rows with
        // deleted_at set still appear in queries unless the caller filters on DeletedAt.
        modelBuilder.Entity<DNSRecordEntity>(e =>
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
            // Origin is stored as text of at most 16 characters ("user", "external").
            e.Property(x => x.Origin).HasColumnName("origin").HasConversion(SnakeCaseConverter<DNSRecordOrigin>())
                .HasMaxLength(16)
                .IsRequired();
            // The property IdDNSProvider is stored in source_provider_id, the column that the
            // SetNull relationship from DNS providers points at.
            e.Property(x => x.IdDNSProvider).HasColumnName("source_provider_id");
            e.Property(x => x.CreatedAt).HasColumnName("created_at");
            e.Property(x => x.UpdatedAt).HasColumnName("updated_at");
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            e.HasIndex(x => x.IdDNSDomain);
            e.HasIndex(x => x.IdDNSProvider);
            // The index is not unique, so identical records for a domain are not rejected by the
            // database. It serves lookups matching a record by domain, name, type, content and
            // priority, in that leading order.
            e.HasIndex(x => new { x.IdDNSDomain, x.Name, x.RecordType, x.Content, x.Priority });
        });

        modelBuilder.Entity<DNSZoneApplyOpEntity>(e =>
        {
            e.ToTable("dns_zone_apply_op");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.IdDNSSyncApply).HasColumnName("dns_sync_apply_id");
            e.Property(x => x.IdDNSDomain).HasColumnName("dns_domain_id");
            e.Property(x => x.IdDNSProvider).HasColumnName("dns_provider_id");
            e.Property(x => x.RrsetName).HasColumnName("rrset_name").HasMaxLength(512).IsRequired();
            e.Property(x => x.RrsetType).HasColumnName("rrset_type").HasMaxLength(32).IsRequired();
            e.Property(x => x.ValueContent).HasColumnName("value_content").HasMaxLength(4096).IsRequired();
            e.Property(x => x.TtlSeconds).HasColumnName("ttl_seconds");
            // The op type and state both go through converter factories defined on the context,
            // and their text must fit the 16-character columns.
            e.Property(x => x.OpType).HasColumnName("op_type").HasMaxLength(16)
                .HasConversion(DNSZoneApplyOpTypeConverter()).IsRequired();
            e.Property(x => x.State).HasColumnName("state").HasMaxLength(16)
                .HasConversion(DNSZoneApplyOpStateConverter()).IsRequired();
            e.Property(x => x.AttemptCount).HasColumnName("attempt_count");
            e.Property(x => x.LastError).HasColumnName("last_error").HasMaxLength(2048);
            e.Property(x => x.CreatedAt).HasColumnName("created_at");
            e.Property(x => x.UpdatedAt).HasColumnName("updated_at");
            e.Property(x => x.CompletedAt).HasColumnName("completed_at");
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            // Deleting the parent sync-apply row deletes all of its zone-apply ops.
            e.HasOne(x => x.DNSSyncApply)
                .WithMany(x => x.ZoneApplyOps)
                .HasForeignKey(x => x.IdDNSSyncApply)
                .OnDelete(DeleteBehavior.Cascade);
            // Hard-deleting the provider also deletes its ops.
            e.HasOne(x => x.DNSProvider)
                .WithMany()
                .HasForeignKey(x => x.IdDNSProvider)
                .OnDelete(DeleteBehavior.Cascade);
            // State leads the index, so it serves lookups by state alone or by state and provider
            // together, but not by provider alone.
            e.HasIndex(x => new { x.State, x.IdDNSProvider });
            // The filter goes through the provider navigation, so queries join to dns_provider and
            // hide every op whose provider is soft-deleted. This happens even though the op's own
            // deleted_at is not checked here.
            e.HasQueryFilter(x => x.DNSProvider.DeletedAt == null);
        });

        modelBuilder.Entity<AlreLioTaskEntity>(e =>
        {
            e.ToTable("task");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.TaskType).HasColumnName("task_type").HasMaxLength(64).IsRequired();
            // Stored as the snake_case text of AlreLioTaskStatusJsonConverter.ToStorageValue.
            e.Property(x => x.Status).HasColumnName("status")
                .HasConversion(SnakeCaseConverter<AlreLioTaskStatus>())
                .HasMaxLength(16)
                .IsRequired();
            e.Property(x => x.RequestedBy).HasColumnName("requested_by").HasMaxLength(256).IsRequired();
            e.Property(x => x.PayloadJson).HasColumnName("payload_json").IsRequired();
            e.Property(x => x.PreviousStateJson).HasColumnName("previous_state_json");
            e.Property(x => x.CreatedAt).HasColumnName("created_at");
            e.Property(x => x.StartedAt).HasColumnName("started_at");
            // The property name ends in Utc, but the column is plain execute_after.
            e.Property(x => x.ExecuteAfterUtc).HasColumnName("execute_after");
            e.Property(x => x.CompletedAt).HasColumnName("completed_at");
            e.Property(x => x.ErrorMessage).HasColumnName("error_message").HasMaxLength(4096);
            e.Property(x => x.CorrelationId).HasColumnName("correlation_id").HasMaxLength(64);
            // The task table has indexes on creation time and task type only, with no soft delete
            // and no query filter.
            e.HasIndex(x => x.CreatedAt);
            e.HasIndex(x => x.TaskType);
        });

        modelBuilder.Entity<AlreLioTaskLogEntryEntity>(e =>
        {
            e.ToTable("alrelio_task_log_entry");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.IdAlreLioTask).HasColumnName("id_alrelio_task");
            e.Property(x => x.Sequence).HasColumnName("sequence");
            e.Property(x => x.Kind).HasColumnName("kind").HasMaxLength(16).IsRequired();
            e.Property(x => x.Text).HasColumnName("text").HasMaxLength(8192).IsRequired();
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at_utc");
            // Each task's log entries must have distinct sequence numbers. A second entry with the
            // same task id and sequence fails on insert, so writers have to assign sequences
            // without collisions.
            e.HasIndex(x => new { x.IdAlreLioTask, x.Sequence }).IsUnique();
            // Deleting a task deletes its log entries.
            e.HasOne(x => x.AlreLioTask)
                .WithMany()
                .HasForeignKey(x => x.IdAlreLioTask)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ManagedCertificateEntity>(e =>
        {
            e.ToTable("managed_certificate");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.IdDNSDomain).HasColumnName("dns_domain_id");
            e.Property(x => x.PrimaryDNSName).HasColumnName("primary_dns_name").HasMaxLength(512).IsRequired();
            e.Property(x => x.SubjectAlternativeNamesJson).HasColumnName("subject_alternative_names_json").IsRequired();
            e.Property(x => x.KeySource)
                .HasColumnName("key_source")
                .HasConversion(v => PersistCertificateKeySource(v), v => ParseCertificateKeySource(v))
                .HasMaxLength(32)
                .IsRequired();
            // With a database default configured, EF omits this column on insert when the property
            // holds its CLR default value, and the database stores TpmPreferred instead. An entity
            // whose KeyCustody equals the enum's default is therefore saved as TpmPreferred.
            e.Property(x => x.KeyCustody)
                .HasColumnName("key_custody")
                .HasConversion(v => PersistCertificateKeyCustody(v), v => ParseCertificateKeyCustody(v))
                .HasMaxLength(32)
                .HasDefaultValue(CertificateKeyCustodyKind.TpmPreferred)
                .IsRequired();
            // The same default-value rule applies here: a property left at its CLR default on
            // insert is stored as Either by the database.
            e.Property(x => x.KeyAlgorithm)
                .HasColumnName("key_algorithm")
                .HasConversion(v => PersistCertificateKeyAlgorithm(v), v => ParseCertificateKeyAlgorithm(v))
                .HasMaxLength(32)
                .HasDefaultValue(CertificateKeyAlgorithmKind.Either)
                .IsRequired();
            e.Property(x => x.IdCaProfile).HasColumnName("id_ca_profile");
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            // A primary name is unique per domain among live certificates only.
            e.HasIndex(x => new { x.IdDNSDomain, x.PrimaryDNSName })
                .IsUnique()
                .HasFilter("deleted_at IS NULL");
            // Deleting a CA profile clears id_ca_profile on certificates instead of deleting them.
            e.HasOne(x => x.CaProfile)
                .WithMany()
                .HasForeignKey(x => x.IdCaProfile)
                .OnDelete(DeleteBehavior.SetNull);
            // Soft-deleted certificates are hidden from queries, which matches the filtered unique
            // index above.
            e.HasQueryFilter(x => x.DeletedAt == null);
        });

        // The nonce, AAD, ciphertext and tag are each stored in their own required column,
        // alongside the key reference, tenant and algorithm version. There is no deleted_at column
        // or query filter on this table.
        modelBuilder.Entity<EncryptedSecretEntity>(e =>
        {
            e.ToTable("encrypted_secret");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.TenantId).HasColumnName("tenant_id").HasMaxLength(256).IsRequired();
            e.Property(x => x.SecretType).HasColumnName("secret_type").HasMaxLength(128).IsRequired();
            e.Property(x => x.KeyReference).HasColumnName("key_reference").HasMaxLength(512).IsRequired();
            e.Property(x => x.AlgorithmVersion).HasColumnName("algorithm_version");
            e.Property(x => x.Nonce).HasColumnName("nonce").IsRequired();
            e.Property(x => x.Aad).HasColumnName("aad").IsRequired();
            e.Property(x => x.Ciphertext).HasColumnName("ciphertext").IsRequired();
            e.Property(x => x.Tag).HasColumnName("tag").IsRequired();
            // Each key reference may appear in only one secret row, ever.
            e.HasIndex(x => x.KeyReference).IsUnique();
        });

        modelBuilder.Entity<LicensingInstallEntity>(e =>
        {
            e.ToTable("licensing_install");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            // Only the id, product instance id and creation time are mapped for this table.
            e.Property(x => x.ProductInstanceId).HasColumnName("product_instance_id").IsRequired();
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at").IsRequired();
        });

        modelBuilder.Entity<LicensingHubBindingEntity>(e =>
        {
            e.ToTable("licensing_hub_binding");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.IdSubscription).HasColumnName("id_subscription").IsRequired();
            e.Property(x => x.ProductSlug).HasColumnName("product_slug").HasMaxLength(128).IsRequired();
            e.Property(x => x.HubInstanceId).HasColumnName("hub_instance_id").HasMaxLength(256).IsRequired();
            e.Property(x => x.BoundAtUtc).HasColumnName("bound_at").IsRequired();
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            // A binding can point at up to three encrypted secrets, each through its own foreign
            // key column.
            e.Property(x => x.IdLicenseAttachTokenSecret).HasColumnName("id_license_attach_token_secret");
            e.Property(x => x.IdHubCredentialSecret).HasColumnName("id_hub_credential_secret");
            e.Property(x => x.IdLicenseAssertionSecret).HasColumnName("id_license_assertion_secret");
            // At most one live binding per subscription.
            e.HasIndex(x => x.IdSubscription)
                .IsUnique()
                .HasFilter("deleted_at IS NULL");
            // Restrict blocks deleting a secret while any binding still points at it.
            e.HasOne(x => x.LicenseAttachTokenSecret)
                .WithMany()
                .HasForeignKey(x => x.IdLicenseAttachTokenSecret)
                .OnDelete(DeleteBehavior.Restrict);
            // As with the attach-token secret, Restrict applies to the hub credential secret.
            e.HasOne(x => x.HubCredentialSecret)
                .WithMany()
                .HasForeignKey(x => x.IdHubCredentialSecret)
                .OnDelete(DeleteBehavior.Restrict);
            // The assertion secret is also protected by Restrict, so all three referenced secrets
            // must be unlinked from every binding before they can be deleted.
            e.HasOne(x => x.LicenseAssertionSecret)
                .WithMany()
                .HasForeignKey(x => x.IdLicenseAssertionSecret)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // Append-only audit rows: no soft delete and no query filter.
        modelBuilder.Entity<KmcAuditLogEntity>(e =>
        {
            // The index on timestamp_utc supports reading the log by time range.
            e.ToTable("kmc_audit_log");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.TimestampUtc).HasColumnName("timestamp_utc");
            e.Property(x => x.RequestingService).HasColumnName("requesting_service").HasMaxLength(256).IsRequired();
            e.Property(x => x.TenantId).HasColumnName("tenant_id").HasMaxLength(256).IsRequired();
            e.Property(x => x.Operation).HasColumnName("operation").HasMaxLength(64).IsRequired();
            e.Property(x => x.TargetObject).HasColumnName("target_object").HasMaxLength(1024).IsRequired();
            e.Property(x => x.AuthorizationResult).HasColumnName("authorization_result").HasMaxLength(64).IsRequired();
            e.Property(x => x.CorrelationId).HasColumnName("correlation_id").HasMaxLength(64);
            e.HasIndex(x => x.TimestampUtc);
        });

        // These run after all the entities above are configured, on the same builder. If they
        // configure an entity again, their settings are applied later and override the ones made
        // here.
        ConfigureSyncApplyModel(modelBuilder);
        ConfigureCertificatePkiEntities(modelBuilder);
    }
}
