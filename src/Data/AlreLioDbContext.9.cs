/*
 * Maps three catalogue entities onto snake_case tables: agent group memberships, certificate
 * policies and certificate requests. Each block names the table, key and columns, caps string
 * lengths, stores enum-like properties as text through converter members of this partial class,
 * and sets each foreign key's delete behaviour. Memberships and policies are soft-deleted: a
 * deleted_at timestamp plus a global query filter hides those rows from ordinary LINQ queries.
 * Certificate requests have no such filter, so every request row stays visible.
 */
using System.Text.Json;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace AlreLio.Data;

/// <summary>EF Core context for the AlreLio catalogue.</summary>
public sealed partial class AlreLioDbContext(DbContextOptions<AlreLioDbContext> options) : DbContext(options)
{
    /// <summary>
    /// EF Core calls this while building the model, and every table, column and relationship below
    /// is declared in this single pass.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder mb)
    {
        // A membership row has its own Id key rather than a composite (group, agent) key, so the
        // same pair can be stored again after an earlier row was soft-deleted.
        mb.Entity<AgentGroupAgentEntity>(e =>
        {
            e.ToTable("agent_group_agent");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.IdAgentGroup).HasColumnName("agent_group_id");
            e.Property(x => x.IdAgent).HasColumnName("agent_id");
            // The converter turns SourceKind into text, and each converted value must fit in 16
            // characters.
            e.Property(x => x.SourceKind).HasColumnName("source_kind").HasMaxLength(16).HasConversion(memberSourceConverter).IsRequired();
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at").IsRequired();
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            // Hard-deleting a group removes its membership rows in the database. Groups reach them
            // through Members, while agents have no back-collection.
            e.HasOne<AgentGroupEntity>(x => x.AgentGroup).WithMany(g => g.Members).HasForeignKey(x => x.IdAgentGroup)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasOne<AgentEntity>(x => x.Agent).WithMany().HasForeignKey(x => x.IdAgent).OnDelete(DeleteBehavior.Cascade);
            // Uniqueness covers only live rows. For group 5 and agent 9, one row with deleted_at
            // set and one live row may coexist, but a second live row is rejected.
            e.HasIndex(x => new { x.IdAgentGroup, x.IdAgent }).IsUnique().HasFilter("deleted_at IS NULL");
            // Queries skip soft-deleted memberships unless they call IgnoreQueryFilters, so
            // loading a group's Members returns only live rows.
            e.HasQueryFilter(x => x.DeletedAt == null);
        });
        mb.Entity<CertificatePolicyEntity>(e =>
        {
            e.ToTable("certificate_policy");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.Name).HasColumnName("name").HasMaxLength(256).IsRequired();
            e.Property(x => x.Description).HasColumnName("description").HasMaxLength(1024);
            e.Property(x => x.Enabled).HasColumnName("enabled").IsRequired();
            e.Property(x => x.Priority).HasColumnName("priority").IsRequired();
            e.Property(x => x.EnvironmentTag).HasColumnName("environment_tag").HasMaxLength(64);
            // The converter stores the whole AllowedActions value in a single required column.
            e.Property(x => x.AllowedActions).HasColumnName("allowed_actions").HasConversion(policyActionConverter).IsRequired();
            e.Property(x => x.PrimaryDNSNameExact).HasColumnName("primary_dns_name_exact").HasMaxLength(512);
            e.Property(x => x.DNSNamePattern).HasColumnName("dns_name_pattern").HasMaxLength(512);
            e.Property(x => x.IdDNSDomain).HasColumnName("id_dns_domain");
            e.Property(x => x.WildcardAllowed).HasColumnName("wildcard_allowed").IsRequired();
            e.Property(x => x.KeySource).HasColumnName("key_source").HasMaxLength(32).HasConversion(keySourceConverter).IsRequired();
            // With HasDefaultValue, EF leaves the column out of an insert when the property holds
            // the enum's zero value. The database default EncryptedCentralEscrow is then stored
            // instead, and the same applies to KeyAlgorithm below.
            e.Property(x => x.KeyCustody).HasColumnName("key_custody").HasMaxLength(32).HasConversion(keyCustodyConverter).HasDefaultValue(CertificateKeyCustodyKind.EncryptedCentralEscrow).IsRequired();
            e.Property(x => x.KeyAlgorithm).HasColumnName("key_algorithm").HasMaxLength(32).HasConversion(keyAlgorithmConverter).HasDefaultValue(CertificateKeyAlgorithmKind.Rsa3072).IsRequired();
            e.Property(x => x.IdCaProfile).HasColumnName("id_ca_profile");
            e.Property(x => x.SubjectOrganization).HasColumnName("subject_organization").HasMaxLength(64);
            e.Property(x => x.SubjectOrganizationalUnit).HasColumnName("subject_organizational_unit").HasMaxLength(64);
            e.Property(x => x.SubjectLocality).HasColumnName("subject_locality").HasMaxLength(128);
            e.Property(x => x.SubjectState).HasColumnName("subject_state").HasMaxLength(128);
            // Two characters, the size of a two-letter country code.
            e.Property(x => x.SubjectCountry).HasColumnName("subject_country").HasMaxLength(2);
            e.Property(x => x.SubjectCommonName).HasColumnName("subject_common_name").HasMaxLength(64);
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            // Deleting the referenced domain or CA profile keeps the policy and clears its foreign
            // key, so IdDNSDomain and IdCaProfile have to be nullable.
            e.HasOne<DNSDomainEntity>(x => x.DNSDomain).WithMany().HasForeignKey(x => x.IdDNSDomain).OnDelete(DeleteBehavior.SetNull);
            e.HasOne<CaProfileEntity>(x => x.CaProfile).WithMany().HasForeignKey(x => x.IdCaProfile).OnDelete(DeleteBehavior.SetNull);
            e.HasQueryFilter(x => x.DeletedAt == null);
        });
        // Only deleting the requesting agent removes a request. Deleting any other referenced row
        // just nulls the matching foreign key.
        mb.Entity<CertificateRequestEntity>(e =>
        {
            e.ToTable("certificate_request");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.IdAgent).HasColumnName("id_agent");
            e.Property(x => x.IdManagedCertificate).HasColumnName("id_managed_certificate");
            e.Property(x => x.PrimaryDNSName).HasColumnName("primary_dns_name").HasMaxLength(512).IsRequired();
            // Required and without a maximum length, so the column width depends on the provider's
            // default for unbounded strings.
            e.Property(x => x.SubjectAlternativeNamesJson).HasColumnName("subject_alternative_names_json").IsRequired();
            // The converted status text must fit in 16 characters.
            e.Property(x => x.Status).HasColumnName("status").HasMaxLength(16).HasConversion(requestStatusConverter).IsRequired();
            e.Property(x => x.KeySource).HasColumnName("key_source").HasMaxLength(32).HasConversion(keySourceConverter).IsRequired();
            e.Property(x => x.KeyAlgorithm).HasColumnName("key_algorithm").HasMaxLength(32).HasConversion(keyAlgorithmConverter).HasDefaultValue(CertificateKeyAlgorithmKind.Rsa3072).IsRequired();
            e.Property(x => x.IdCsrSecret).HasColumnName("id_csr_secret");
            e.Property(x => x.CsrSubjectOverrideJson).HasColumnName("csr_subject_override_json");
            e.Property(x => x.FailureReason).HasColumnName("failure_reason").HasMaxLength(1024);
            e.Property(x => x.IdCaProfile).HasColumnName("id_ca_profile");
            e.Property(x => x.IdCaProfileBackendUsed).HasColumnName("id_ca_profile_backend_used");
            e.Property(x => x.IdProcessingAlreLioTask).HasColumnName("id_processing_alrelio_task");
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at").IsRequired();
            e.Property(x => x.CompletedAtUtc).HasColumnName("completed_at");
            e.HasOne<AgentEntity>(x => x.Agent).WithMany().HasForeignKey(x => x.IdAgent).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<ManagedCertificateEntity>(x => x.ManagedCertificate).WithMany().HasForeignKey(x => x.IdManagedCertificate).OnDelete(DeleteBehavior.SetNull);
            e.HasOne<EncryptedSecretEntity>(x => x.CsrSecret).WithMany().HasForeignKey(x => x.IdCsrSecret).OnDelete(DeleteBehavior.SetNull);
            e.HasOne<AlreLioTaskEntity>(x => x.ProcessingAlreLioTask).WithMany().HasForeignKey(x => x.IdProcessingAlreLioTask).OnDelete(DeleteBehavior.SetNull);
            // These two relationships have no navigation property. They exist only to give
            // IdCaProfile and IdCaProfileBackendUsed foreign key constraints and SetNull
            // behaviour.
            e.HasOne<CaProfileEntity>().WithMany().HasForeignKey(x => x.IdCaProfile).OnDelete(DeleteBehavior.SetNull);
            e.HasOne<CaProfileBackendEntity>().WithMany().HasForeignKey(x => x.IdCaProfileBackendUsed).OnDelete(DeleteBehavior.SetNull);
        });
    }
}
