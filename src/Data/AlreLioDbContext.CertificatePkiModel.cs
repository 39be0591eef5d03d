/*
 * Builds the Entity Framework Core model for agents and their credentials, agent groups,
 * certificate authorities, certificate policies, requests and issued certificates, domain checks,
 * operator alarms and CA profiles, mapping each entity to a snake_case table and columns. Enum
 * properties are stored as strings or integers through value converters declared as locals before
 * the entities that use them, several of which delegate to Persist/Parse helpers of this partial
 * class. Most tables soft-delete through a nullable deleted_at column paired with a global query
 * filter, and several unique indexes are filtered to live rows so a soft-deleted row stops
 * blocking its key. After its own entities, the method hands the same ModelBuilder to the Atlas
 * and Cloud configuration classes.
 */
using AlreLio.Shared.Persistence.Atlas;
using AlreLio.Shared.Persistence.Cloud;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace AlreLio.Data;

public sealed partial class AlreLioDbContext : DbContext
{
    /// <summary>
    /// Static, so it touches no context instance state: it only registers mappings on the builder
    /// it receives. The converter locals exist only for the length of this call and are shared by
    /// every entity below that references them.
    /// </summary>
    static void ConfigureCertificatePkiEntities(ModelBuilder modelBuilder)
    {
        // Two-way string mapping with a fallback: on write, every value other than Revoked is
        // stored as "active"; on read, every string other than "revoked" (including an unexpected
        // one such as "paused") comes back as Active. An enum member added later would therefore
        // be saved as "active" and not round-trip.
        var clientStatusConverter = new ValueConverter<AgentAccessStatus, string>(
            v => v == AgentAccessStatus.Revoked ? "revoked" : "active",
            v => v == "revoked" ? AgentAccessStatus.Revoked : AgentAccessStatus.Active);

        // Agent rows are the principal for credentials, enrollment tokens, group memberships,
        // observations, operational issues, certificate requests and certificates, all of which
        // are configured below with cascade delete from the agent.
        modelBuilder.Entity<AgentEntity>(e =>
        {
            e.ToTable("agent");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            // Length limits set with HasMaxLength constrain the column; a longer value is rejected
            // by the database on save, not by this configuration.
            e.Property(x => x.Name).HasColumnName("name").HasMaxLength(256).IsRequired();
            e.Property(x => x.Description).HasColumnName("description").HasMaxLength(1024);
            // The length of 16 applies to the converted string, so it must hold the longest text
            // the converter writes.
            e.Property(x => x.Status)
                .HasColumnName("status")
                .HasMaxLength(16)
                .HasConversion(clientStatusConverter)
                .IsRequired();
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at").IsRequired();
            e.Property(x => x.LastSeenAtUtc).HasColumnName("last_seen_at_utc");
            // 45 characters is enough for the longest textual IPv6 address, including the
            // IPv4-mapped form.
            e.Property(x => x.LastSeenIp).HasColumnName("last_seen_ip").HasMaxLength(45);
            e.Property(x => x.TpmPkcs11ReportedAvailable).HasColumnName("tpm_pkcs11_reported_available");
            e.Property(x => x.TpmSealReportedAvailable).HasColumnName("tpm_seal_reported_available");
            e.Property(x => x.SetupFailedAtUtc).HasColumnName("setup_failed_at_utc");
            // Null stays null in both directions. Any non-null kind other than TpmBacked is
            // written as "software_sealed", and any non-null string other than "tpm_backed" reads
            // back as SoftwareSealed.
            e.Property(x => x.IdentityCustodyProfile)
                .HasColumnName("identity_custody_profile")
                .HasMaxLength(32)
                .HasConversion(
                    v => v == null ? null : v == AgentIdentityCustodyProfileKind.TpmBacked ? "tpm_backed" : "software_sealed",
                    v => v == null ? null : v == "tpm_backed" ? AgentIdentityCustodyProfileKind.TpmBacked : AgentIdentityCustodyProfileKind.SoftwareSealed);
            // 64 characters fits a SHA-256 digest written as hexadecimal (32 bytes, two characters
            // each).
            e.Property(x => x.PublicKeyFingerprintSha256).HasColumnName("public_key_fingerprint_sha256").HasMaxLength(64);
            e.Property(x => x.NodeFingerprint).HasColumnName("node_fingerprint").HasMaxLength(128);
            // Null is kept as null on both sides; only non-null values go through the
            // AgentAttestationStatusToDb and AgentAttestationStatusFromDb helpers of this partial
            // class.
            e.Property(x => x.AttestationStatus)
                .HasColumnName("attestation_status")
                .HasMaxLength(32)
                .HasConversion(
                    v => v == null ? null : AgentAttestationStatusToDb(v.Value),
                    v => v == null ? null : AgentAttestationStatusFromDb(v));
            // The default equals int's CLR default, so an unset PolicyVersion is stored as 0
            // whether or not EF Core sends the value.
            e.Property(x => x.PolicyVersion).HasColumnName("policy_version").HasDefaultValue(0);
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            // The filter is raw SQL against the column name, so it must keep matching
            // "deleted_at". Because it covers only live rows, a soft-deleted agent no longer holds
            // its name and a new agent may reuse it.
            e.HasIndex(x => x.Name).IsUnique().HasFilter("deleted_at IS NULL");
            // Every query on agents skips soft-deleted rows unless the query calls
            // IgnoreQueryFilters. Setting DeletedAt is an update, so the cascade deletes
            // configured on dependent tables do not fire for it.
            e.HasQueryFilter(x => x.DeletedAt == null);
        });

        // Platform CA rows keep the certificate in DER form plus validity bounds; the private key
        // lives in a separate secret row referenced through IdCaKeySecret.
        modelBuilder.Entity<PlatformCertificateAuthorityEntity>(e =>
        {
            e.ToTable("platform_certificate_authority");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.DistinguishedName).HasColumnName("distinguished_name").HasMaxLength(512).IsRequired();
            e.Property(x => x.ThumbprintSha256).HasColumnName("thumbprint_sha256").HasMaxLength(64).IsRequired();
            e.Property(x => x.CertificateDer).HasColumnName("certificate_der").IsRequired();
            e.Property(x => x.NotBeforeUtc).HasColumnName("not_before").IsRequired();
            e.Property(x => x.NotAfterUtc).HasColumnName("not_after").IsRequired();
            e.Property(x => x.IdCaKeySecret).HasColumnName("id_ca_key_secret");
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at").IsRequired();
            // Restrict means the database refuses to delete a secret row while a platform CA still
            // points at it, instead of clearing or removing the CA.
            e.HasOne(x => x.CaKeySecret)
                .WithMany()
                .HasForeignKey(x => x.IdCaKeySecret)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // Same shape as the platform CA, plus an optional link to the platform CA row that this CA
        // is tied to.
        modelBuilder.Entity<AgentIdentityCertificateAuthorityEntity>(e =>
        {
            e.ToTable("agent_identity_certificate_authority");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.DistinguishedName).HasColumnName("distinguished_name").HasMaxLength(512).IsRequired();
            e.Property(x => x.ThumbprintSha256).HasColumnName("thumbprint_sha256").HasMaxLength(64).IsRequired();
            e.Property(x => x.CertificateDer).HasColumnName("certificate_der").IsRequired();
            e.Property(x => x.NotBeforeUtc).HasColumnName("not_before").IsRequired();
            e.Property(x => x.NotAfterUtc).HasColumnName("not_after").IsRequired();
            e.Property(x => x.IdCaKeySecret).HasColumnName("id_ca_key_secret");
            e.Property(x => x.IdPlatformCa).HasColumnName("id_platform_ca");
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at").IsRequired();
            // Both links use Restrict, so neither the key secret nor the referenced platform CA
            // can be deleted while this CA row refers to it.
            e.HasOne(x => x.CaKeySecret)
                .WithMany()
                .HasForeignKey(x => x.IdCaKeySecret)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.PlatformCa)
                .WithMany()
                .HasForeignKey(x => x.IdPlatformCa)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // One agent can hold many credential rows; revocation and supersession are recorded as
        // timestamps on the row rather than by deleting it.
        modelBuilder.Entity<AgentCredentialEntity>(e =>
        {
            e.ToTable("agent_credential");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.IdAgent).HasColumnName("id_agent");
            e.Property(x => x.ThumbprintSha256).HasColumnName("thumbprint_sha256").HasMaxLength(64).IsRequired();
            e.Property(x => x.NotAfterUtc).HasColumnName("not_after").IsRequired();
            e.Property(x => x.IssuedAtUtc).HasColumnName("issued_at").IsRequired();
            e.Property(x => x.RevokedAtUtc).HasColumnName("revoked_at");
            e.Property(x => x.SupersededAtUtc).HasColumnName("superseded_at_utc");
            e.Property(x => x.PublicKeyFingerprintSha256).HasColumnName("public_key_fingerprint_sha256").HasMaxLength(64);
            // Same null-preserving mapping as the agent's IdentityCustodyProfile, with the same
            // fallback to SoftwareSealed for any unrecognised stored string.
            e.Property(x => x.CustodyProfile)
                .HasColumnName("custody_profile")
                .HasMaxLength(32)
                .HasConversion(
                    v => v == null ? null : v == AgentIdentityCustodyProfileKind.TpmBacked ? "tpm_backed" : "software_sealed",
                    v => v == null ? null : v == "tpm_backed" ? AgentIdentityCustodyProfileKind.TpmBacked : AgentIdentityCustodyProfileKind.SoftwareSealed);
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            // Not unique: this partial index only speeds up thumbprint lookups among credentials
            // that are neither revoked nor soft-deleted, so duplicate thumbprints are still
            // accepted by the database.
            e.HasIndex(x => x.ThumbprintSha256).HasFilter("revoked_at IS NULL AND deleted_at IS NULL");
            // Cascade removes credentials only when the agent row itself is deleted from the
            // database.
            e.HasOne(x => x.Agent)
                .WithMany(c => c.Credentials)
                .HasForeignKey(x => x.IdAgent)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasQueryFilter(x => x.DeletedAt == null);
        });

        // No soft-delete column or query filter here: tokens are kept or removed as plain rows,
        // and ConsumedAtUtc records use. Only the hash is stored, up to 128 characters.
        modelBuilder.Entity<AgentEnrollmentTokenEntity>(e =>
        {
            e.ToTable("agent_enrollment_token");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.IdAgent).HasColumnName("id_agent");
            e.Property(x => x.TokenHash).HasColumnName("token_hash").HasMaxLength(128).IsRequired();
            e.Property(x => x.ExpiresAtUtc).HasColumnName("expires_at").IsRequired();
            e.Property(x => x.ConsumedAtUtc).HasColumnName("consumed_at");
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at").IsRequired();
            e.HasOne(x => x.Agent)
                .WithMany(c => c.EnrollmentTokens)
                .HasForeignKey(x => x.IdAgent)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Same fallback pattern as the agent status: anything not Dynamic is stored as "manual",
        // and any stored string other than "dynamic" reads back as Manual.
        var groupKindConverter = new ValueConverter<AgentGroupKind, string>(
            v => v == AgentGroupKind.Dynamic ? "dynamic" : "manual",
            v => v == "dynamic" ? AgentGroupKind.Dynamic : AgentGroupKind.Manual);

        // Anything not Or is stored as "and"; any stored string other than "or" reads back as And.
        // The column below allows 8 characters.
        var conditionModeConverter = new ValueConverter<AgentGroupConditionMode, string>(
            v => v == AgentGroupConditionMode.Or ? "or" : "and",
            v => v == "or" ? AgentGroupConditionMode.Or : AgentGroupConditionMode.And);

        // Mirrors the group-kind mapping for membership rows: non-Dynamic values persist as
        // "manual", and unknown strings read back as Manual.
        var memberSourceConverter = new ValueConverter<AgentGroupMemberSourceKind, string>(
            v => v == AgentGroupMemberSourceKind.Dynamic ? "dynamic" : "manual",
            v => v == "dynamic" ? AgentGroupMemberSourceKind.Dynamic : AgentGroupMemberSourceKind.Manual);

        modelBuilder.Entity<AgentGroupEntity>(e =>
        {
            e.ToTable("agent_group");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.Name).HasColumnName("name").HasMaxLength(256).IsRequired();
            e.Property(x => x.Description).HasColumnName("description").HasMaxLength(1024);
            // Both enum columns are required and go through the converters above, so the group
            // always has a kind and a condition mode in the database.
            e.Property(x => x.GroupKind)
                .HasColumnName("group_kind")
                .HasMaxLength(16)
                .HasConversion(groupKindConverter)
                .IsRequired();
            e.Property(x => x.ConditionMode)
                .HasColumnName("condition_mode")
                .HasMaxLength(8)
                .HasConversion(conditionModeConverter)
                .IsRequired();
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at").IsRequired();
            e.Property(x => x.UpdatedAtUtc).HasColumnName("updated_at").IsRequired();
            e.Property(x => x.RefreshedAtUtc).HasColumnName("refreshed_at");
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            // Filtered to live rows, so soft-deleting a group frees its name for a new group.
            e.HasIndex(x => x.Name).IsUnique().HasFilter("deleted_at IS NULL");
            e.HasQueryFilter(x => x.DeletedAt == null);
        });

        // Conditions pair a parameter name with a regular expression of up to 2048 characters;
        // this mapping stores the pattern as text and does not check it.
        modelBuilder.Entity<AgentGroupConditionEntity>(e =>
        {
            e.ToTable("agent_group_condition");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            // This column is named agent_group_id, unlike the id_ prefix used by most foreign keys
            // in this method; raw SQL such as index filters must use the name as written here.
            e.Property(x => x.IdAgentGroup).HasColumnName("agent_group_id");
            e.Property(x => x.Parameter).HasColumnName("parameter").HasMaxLength(128).IsRequired();
            e.Property(x => x.Regex).HasColumnName("regex").HasMaxLength(2048).IsRequired();
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at").IsRequired();
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            // Cascade removes conditions when their group row is deleted, not when the group is
            // only soft-deleted.
            e.HasOne(x => x.AgentGroup)
                .WithMany(g => g.Conditions)
                .HasForeignKey(x => x.IdAgentGroup)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasQueryFilter(x => x.DeletedAt == null);
        });

        // Join rows between groups and agents, each tagged with whether the membership came from
        // manual assignment or dynamic evaluation.
        modelBuilder.Entity<AgentGroupAgentEntity>(e =>
        {
            e.ToTable("agent_group_agent");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.IdAgentGroup).HasColumnName("agent_group_id");
            e.Property(x => x.IdAgent).HasColumnName("agent_id");
            e.Property(x => x.SourceKind)
                .HasColumnName("source_kind")
                .HasMaxLength(16)
                .HasConversion(memberSourceConverter)
                .IsRequired();
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at").IsRequired();
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            // Two cascade paths reach this table, one from the group and one from the agent, so
            // hard-deleting either removes the membership rows.
            e.HasOne(x => x.AgentGroup)
                .WithMany(g => g.Members)
                .HasForeignKey(x => x.IdAgentGroup)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.Agent)
                .WithMany()
                .HasForeignKey(x => x.IdAgent)
                .OnDelete(DeleteBehavior.Cascade);
            // At most one live membership per group and agent pair; a soft-deleted membership does
            // not block adding the same agent to the same group again.
            e.HasIndex(x => new { x.IdAgentGroup, x.IdAgent }).IsUnique().HasFilter("deleted_at IS NULL");
            e.HasQueryFilter(x => x.DeletedAt == null);
        });

        // No soft-delete column; the unique index below on IdAgent allows at most one observation
        // row per agent, even though the relationship is declared as one-to-many.
        modelBuilder.Entity<AgentObservationEntity>(e =>
        {
            e.ToTable("agent_observation");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.IdAgent).HasColumnName("agent_id");
            e.Property(x => x.Hostname).HasColumnName("hostname").HasMaxLength(512);
            e.Property(x => x.OS).HasColumnName("os").HasMaxLength(64);
            e.Property(x => x.OSKernel).HasColumnName("os_kernel").HasMaxLength(256);
            e.HasIndex(x => x.IdAgent).IsUnique();
            e.HasOne(x => x.Agent)
                .WithMany()
                .HasForeignKey(x => x.IdAgent)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Rows are keyed per agent and issue kind; no soft-delete column or query filter is set.
        modelBuilder.Entity<AgentOperationalIssueEntity>(e =>
        {
            e.ToTable("agent_operational_issue");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.IdAgent).HasColumnName("id_agent");
            e.Property(x => x.IssueKind).HasColumnName("issue_kind").HasMaxLength(64);
            e.Property(x => x.Summary).HasColumnName("summary").HasMaxLength(256);
            e.Property(x => x.UpdatedAtUtc).HasColumnName("updated_at_utc");
            // Unique over the pair, so recording the same issue kind for the same agent a second
            // time must update the existing row; inserting another fails.
            e.HasIndex(x => new { x.IdAgent, x.IssueKind }).IsUnique();
            e.HasOne(x => x.Agent)
                .WithMany()
                .HasForeignKey(x => x.IdAgent)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Stored as the enum's underlying integer with a plain cast both ways. Renumbering enum
        // members changes what existing rows mean, and a stored number with no matching member is
        // read back without error.
        var policyActionConverter = new ValueConverter<CertificatePolicyActionKind, int>(
            v => (int)v,
            v => (CertificatePolicyActionKind)v);
        // The key-source, custody, algorithm and operational-status converters delegate to Persist
        // and Parse helpers of this partial class, so the exact stored strings, and how unknown
        // strings are read, are decided there.
        var keySourceConverter = new ValueConverter<CertificateKeySourceKind, string>(
            v => PersistCertificateKeySource(v),
            v => ParseCertificateKeySource(v));
        var keyCustodyConverter = new ValueConverter<CertificateKeyCustodyKind, string>(
            v => PersistCertificateKeyCustody(v),
            v => ParseCertificateKeyCustody(v));
        var keyAlgorithmConverter = new ValueConverter<CertificateKeyAlgorithmKind, string>(
            v => PersistCertificateKeyAlgorithm(v),
            v => ParseCertificateKeyAlgorithm(v));
        var operationalStatusConverter = new ValueConverter<CertificateOperationalStatusKind, string>(
            v => PersistCertificateOperationalStatus(v),
            v => ParseCertificateOperationalStatus(v));
        // The model side is nullable: null is written as null without calling the helper, while
        // every read hands the stored string directly to ParseCertificateSuccessorKind.
        var successorKindConverter = new ValueConverter<CertificateSuccessorKind?, string>(
            v => v == null ? null : PersistCertificateSuccessorKind(v.Value),
            v => ParseCertificateSuccessorKind(v));

        modelBuilder.Entity<CertificatePolicyEntity>(e =>
        {
            e.ToTable("certificate_policy");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.Name).HasColumnName("name").HasMaxLength(256).IsRequired();
            e.Property(x => x.Description).HasColumnName("description").HasMaxLength(1024);
            e.Property(x => x.Enabled).HasColumnName("enabled").IsRequired();
            // Priority is a required integer; this mapping adds no index or ordering rule for it.
            e.Property(x => x.Priority).HasColumnName("priority").IsRequired();
            e.Property(x => x.EnvironmentTag).HasColumnName("environment_tag").HasMaxLength(64);
            // Uses the integer converter, so this column is numeric while the other enum columns
            // of the policy are strings.
            e.Property(x => x.AllowedActions).HasColumnName("allowed_actions").HasConversion(policyActionConverter).IsRequired();
            e.Property(x => x.PrimaryDNSNameExact).HasColumnName("primary_dns_name_exact").HasMaxLength(512);
            e.Property(x => x.DNSNamePattern).HasColumnName("dns_name_pattern").HasMaxLength(512);
            e.Property(x => x.IdDNSDomain).HasColumnName("id_dns_domain");
            e.Property(x => x.WildcardAllowed).HasColumnName("wildcard_allowed").IsRequired();
            e.Property(x => x.KeySource).HasColumnName("key_source").HasMaxLength(32).HasConversion(keySourceConverter).IsRequired();
            // EF Core sends a column default only when the property holds the CLR default for its
            // type. An entity whose KeyCustody is left at the enum's zero value is therefore
            // inserted with Either, not with that zero value.
            e.Property(x => x.KeyCustody)
                .HasColumnName("key_custody")
                .HasMaxLength(32)
                .HasConversion(keyCustodyConverter)
                .HasDefaultValue(CertificateKeyCustodyKind.Either)
                .IsRequired();
            // As with KeyCustody, a KeyAlgorithm left at the enum's zero value on insert is stored
            // as the database default, Either.
            e.Property(x => x.KeyAlgorithm).HasColumnName("key_algorithm").HasMaxLength(32).HasConversion(keyAlgorithmConverter)
                .HasDefaultValue(CertificateKeyAlgorithmKind.Either).IsRequired();
            e.Property(x => x.IdCaProfile).HasColumnName("id_ca_profile");
            e.Property(x => x.SubjectOrganization).HasColumnName("subject_organization").HasMaxLength(64);
            e.Property(x => x.SubjectOrganizationalUnit).HasColumnName("subject_organizational_unit").HasMaxLength(64);
            e.Property(x => x.SubjectLocality).HasColumnName("subject_locality").HasMaxLength(128);
            e.Property(x => x.SubjectState).HasColumnName("subject_state").HasMaxLength(128);
            // Two characters, matching a two-letter country code.
            e.Property(x => x.SubjectCountry).HasColumnName("subject_country").HasMaxLength(2);
            // 64 characters matches the X.509 upper bound for a common name.
            e.Property(x => x.SubjectCommonName).HasColumnName("subject_common_name").HasMaxLength(64);
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            // SetNull: deleting the referenced DNS domain or CA profile row clears the policy's
            // link instead of deleting the policy.
            e.HasOne(x => x.DNSDomain).WithMany().HasForeignKey(x => x.IdDNSDomain).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(x => x.CaProfile).WithMany().HasForeignKey(x => x.IdCaProfile).OnDelete(DeleteBehavior.SetNull);
            e.HasQueryFilter(x => x.DeletedAt == null);
        });

        // Grants link an agent group to a certificate policy, with an optional expiry; they have
        // no soft-delete column.
        modelBuilder.Entity<CertificatePolicyGrantEntity>(e =>
        {
            e.ToTable("certificate_policy_grant");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.IdAgentGroup).HasColumnName("id_agent_group");
            e.Property(x => x.IdCertificatePolicy).HasColumnName("id_certificate_policy");
            e.Property(x => x.ExpiresAtUtc).HasColumnName("expires_at");
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at").IsRequired();
            // Only one grant row may exist per group and policy pair, including expired ones,
            // because the index has no filter.
            e.HasIndex(x => new { x.IdAgentGroup, x.IdCertificatePolicy }).IsUnique();
            // Cascade from both sides, so hard-deleting either the group or the policy removes the
            // grant.
            e.HasOne(x => x.AgentGroup).WithMany(g => g.PolicyGrants).HasForeignKey(x => x.IdAgentGroup).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.CertificatePolicy).WithMany(p => p.Grants).HasForeignKey(x => x.IdCertificatePolicy).OnDelete(DeleteBehavior.Cascade);
        });

        // Converts through helpers of this partial class; the status column holds at most 16
        // characters, which bounds the strings those helpers may write.
        var requestStatusConverter = new ValueConverter<CertificateRequestStatusKind, string>(
            v => PersistCertificateRequestStatus(v),
            v => ParseCertificateRequestStatus(v));

        // Request rows have no soft-delete column; deleting the agent row removes them, while
        // every other link below is cleared to null when its target is deleted.
        modelBuilder.Entity<CertificateRequestEntity>(e =>
        {
            e.ToTable("certificate_request");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.IdAgent).HasColumnName("id_agent");
            e.Property(x => x.IdManagedCertificate).HasColumnName("id_managed_certificate");
            e.Property(x => x.PrimaryDNSName).HasColumnName("primary_dns_name").HasMaxLength(512).IsRequired();
            // Required text column; this mapping sets no length limit and does not check the JSON.
            e.Property(x => x.SubjectAlternativeNamesJson).HasColumnName("subject_alternative_names_json").IsRequired();
            e.Property(x => x.Status).HasColumnName("status").HasMaxLength(16).HasConversion(requestStatusConverter).IsRequired();
            e.Property(x => x.KeySource).HasColumnName("key_source").HasMaxLength(32).HasConversion(keySourceConverter).IsRequired();
            // The same insert behaviour as the policy's key_algorithm applies: an unset value
            // becomes Either.
            e.Property(x => x.KeyAlgorithm).HasColumnName("key_algorithm").HasMaxLength(32).HasConversion(keyAlgorithmConverter)
                .HasDefaultValue(CertificateKeyAlgorithmKind.Either).IsRequired();
            e.Property(x => x.IdCsrSecret).HasColumnName("id_csr_secret");
            e.Property(x => x.CsrSubjectOverrideJson).HasColumnName("csr_subject_override_json");
            e.Property(x => x.FailureReason).HasColumnName("failure_reason").HasMaxLength(1024);
            e.Property(x => x.IdCaProfile).HasColumnName("id_ca_profile");
            e.Property(x => x.IdCaProfileBackendUsed).HasColumnName("id_ca_profile_backend_used");
            e.Property(x => x.IdProcessingAlreLioTask).HasColumnName("id_processing_alrelio_task");
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at").IsRequired();
            e.Property(x => x.CompletedAtUtc).HasColumnName("completed_at");
            e.HasOne(x => x.Agent).WithMany().HasForeignKey(x => x.IdAgent).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.ManagedCertificate).WithMany().HasForeignKey(x => x.IdManagedCertificate).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(x => x.CsrSecret).WithMany().HasForeignKey(x => x.IdCsrSecret).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(x => x.ProcessingAlreLioTask)
                .WithMany()
                .HasForeignKey(x => x.IdProcessingAlreLioTask)
                .OnDelete(DeleteBehavior.SetNull);
            // Declared without a navigation property, so the foreign key constraint and SetNull
            // behaviour exist even though the entity exposes only the id.
            e.HasOne<CaProfileEntity>()
                .WithMany()
                .HasForeignKey(x => x.IdCaProfile)
                .OnDelete(DeleteBehavior.SetNull);
            // Records the CA profile backend that was used, again as a navigation-less foreign key
            // cleared to null if the backend row is deleted.
            e.HasOne<CaProfileBackendEntity>()
                .WithMany()
                .HasForeignKey(x => x.IdCaProfileBackendUsed)
                .OnDelete(DeleteBehavior.SetNull);
        });

        // Issued certificates, linked one-to-one to the request that produced them and to
        // predecessor and successor certificates for rekey chains.
        modelBuilder.Entity<CertificateEntity>(e =>
        {
            e.ToTable("certificate");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.IdCertificateRequest).HasColumnName("id_certificate_request");
            e.Property(x => x.IdAgent).HasColumnName("id_agent");
            e.Property(x => x.IdManagedCertificate).HasColumnName("id_managed_certificate");
            e.Property(x => x.PrimaryDNSName).HasColumnName("primary_dns_name").HasMaxLength(512).IsRequired();
            e.Property(x => x.KeySource).HasColumnName("key_source").HasMaxLength(32).HasConversion(keySourceConverter).IsRequired();
            e.Property(x => x.KeyAlgorithm).HasColumnName("key_algorithm").HasMaxLength(32).HasConversion(keyAlgorithmConverter).IsRequired();
            e.Property(x => x.CertificateThumbprintSha256).HasColumnName("certificate_thumbprint_sha256").HasMaxLength(128);
            e.Property(x => x.CsrPublicKeyThumbprintSha256).HasColumnName("csr_public_key_thumbprint_sha256").HasMaxLength(128);
            e.Property(x => x.IssuedSubjectJson).HasColumnName("issued_subject_json");
            e.Property(x => x.NotBeforeUtc).HasColumnName("not_before").IsRequired();
            e.Property(x => x.NotAfterUtc).HasColumnName("not_after").IsRequired();
            e.Property(x => x.StorageRelativePath).HasColumnName("storage_relative_path").HasMaxLength(1024).IsRequired();
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at").IsRequired();
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            // A value left at the enum's zero value on insert is stored as the database default,
            // Active, as described for the policy columns.
            e.Property(x => x.OperationalStatusKind)
                .HasColumnName("status_kind")
                .HasMaxLength(32)
                .HasConversion(operationalStatusConverter)
                .HasDefaultValue(CertificateOperationalStatusKind.Active)
                .IsRequired();
            e.Property(x => x.IdSuccessorCertificate).HasColumnName("id_successor_certificate");
            // No IsRequired and no default, so a certificate without a successor keeps a null
            // successor_kind.
            e.Property(x => x.SuccessorKind)
                .HasColumnName("successor_kind")
                .HasMaxLength(16)
                .HasConversion(successorKindConverter);
            e.Property(x => x.IdPredecessorCertificate).HasColumnName("id_predecessor_certificate");
            // Only a column is mapped for this id; this method sets up no relationship or index
            // for it.
            e.Property(x => x.IdPendingReplacementRequest).HasColumnName("id_pending_replacement_request");
            e.Property(x => x.ScheduledRevokeAtUtc).HasColumnName("scheduled_revoke_at");
            e.Property(x => x.PendingRevocationReason).HasColumnName("pending_revocation_reason").HasMaxLength(1024);
            // The default 0 equals int's CLR default, so a new certificate starts with zero revoke
            // attempts either way.
            e.Property(x => x.RekeyRevokeAttemptCount)
                .HasColumnName("rekey_revoke_attempt_count")
                .HasDefaultValue(0);
            e.Property(x => x.RekeyNextRevokeAttemptAtUtc).HasColumnName("rekey_next_revoke_attempt_at");
            e.Property(x => x.RekeyErrorMessage).HasColumnName("rekey_error_message").HasMaxLength(2048);
            e.Property(x => x.RekeyStartedAtUtc).HasColumnName("rekey_started_at");
            // Unique, so each request yields at most one certificate row; together with the
            // WithOne relationship below this makes request to certificate one-to-one.
            e.HasIndex(x => x.IdCertificateRequest).IsUnique();
            // Non-unique lookup index over agent, DNS name and deletion time.
            e.HasIndex(x => new { x.IdAgent, x.PrimaryDNSName, x.DeletedAt });
            // Allows only one live certificate per agent and DNS name in the pending rekey
            // issuance state. The filter compares the stored string, so it only works while
            // PersistCertificateOperationalStatus writes exactly "pending_rekey_issuance" and the
            // column is named status_kind.
            e.HasIndex(x => new { x.IdAgent, x.PrimaryDNSName })
                .IsUnique()
                .HasFilter("deleted_at IS NULL AND status_kind = 'pending_rekey_issuance'");
            // Cascade: hard-deleting the request row removes its certificate row as well.
            e.HasOne(x => x.CertificateRequest).WithOne().HasForeignKey<CertificateEntity>(x => x.IdCertificateRequest)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.Agent).WithMany().HasForeignKey(x => x.IdAgent).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.ManagedCertificate).WithMany().HasForeignKey(x => x.IdManagedCertificate).OnDelete(DeleteBehavior.SetNull);
            // Self-references: deleting a certificate row clears the successor or predecessor id
            // on the certificates that point at it instead of deleting them.
            e.HasOne(x => x.SuccessorCertificate).WithMany().HasForeignKey(x => x.IdSuccessorCertificate).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(x => x.PredecessorCertificate).WithMany().HasForeignKey(x => x.IdPredecessorCertificate).OnDelete(DeleteBehavior.SetNull);
            e.HasQueryFilter(x => x.DeletedAt == null);
        });

        // At most one live registration-state row per DNS domain, tracking registrar data, contact
        // snapshots and when the next check is due.
        modelBuilder.Entity<DomainRegistrationStateEntity>(e =>
        {
            e.ToTable("domain_registration_state");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.IdDNSDomain).HasColumnName("id_dns_domain");
            e.Property(x => x.RegistrarName).HasColumnName("registrar_name").HasMaxLength(512);
            e.Property(x => x.ExpiresAtUtc).HasColumnName("expires_at_utc");
            // Stored as plain text up to 16 characters; no converter is set, so the property is
            // already a string or uses a default EF mapping.
            e.Property(x => x.TransferLockKind).HasColumnName("transfer_lock_kind").HasMaxLength(16).IsRequired();
            e.Property(x => x.ContactsSnapshotJson).HasColumnName("contacts_snapshot_json");
            e.Property(x => x.BaselineContactsSnapshotJson).HasColumnName("baseline_contacts_snapshot_json");
            e.Property(x => x.LastCheckedAtUtc).HasColumnName("last_checked_at_utc");
            e.Property(x => x.LastCheckError).HasColumnName("last_check_error").HasMaxLength(2048);
            e.Property(x => x.NextCheckAtUtc).HasColumnName("next_check_at_utc");
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at_utc").IsRequired();
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            e.HasIndex(x => x.IdDNSDomain).IsUnique().HasFilter("deleted_at IS NULL");
            // Index over the next check time among live rows, suited to queries that pick rows
            // whose check is due.
            e.HasIndex(x => x.NextCheckAtUtc).HasFilter("deleted_at IS NULL");
            // Cascade removes the state when the DNS domain row is deleted.
            e.HasOne(x => x.DNSDomain).WithMany().HasForeignKey(x => x.IdDNSDomain).OnDelete(DeleteBehavior.Cascade);
            e.HasQueryFilter(x => x.DeletedAt == null);
        });

        // Same layout as the registration state: one live DNSSEC state row per domain, with check
        // scheduling columns and the same filtered indexes.
        modelBuilder.Entity<DomainDnssecStateEntity>(e =>
        {
            e.ToTable("domain_dnssec_state");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.IdDNSDomain).HasColumnName("id_dns_domain");
            e.Property(x => x.DnssecKind).HasColumnName("dnssec_kind").HasMaxLength(16).IsRequired();
            e.Property(x => x.HasDnskey).HasColumnName("has_dnskey").IsRequired();
            e.Property(x => x.HasDs).HasColumnName("has_ds").IsRequired();
            e.Property(x => x.LookupSourceKind).HasColumnName("lookup_source_kind").HasMaxLength(32).IsRequired();
            e.Property(x => x.LastCheckedAtUtc).HasColumnName("last_checked_at_utc");
            e.Property(x => x.LastCheckError).HasColumnName("last_check_error").HasMaxLength(2048);
            e.Property(x => x.NextCheckAtUtc).HasColumnName("next_check_at_utc");
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at_utc").IsRequired();
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            e.HasIndex(x => x.IdDNSDomain).IsUnique().HasFilter("deleted_at IS NULL");
            e.HasIndex(x => x.NextCheckAtUtc).HasFilter("deleted_at IS NULL");
            e.HasOne(x => x.DNSDomain).WithMany().HasForeignKey(x => x.IdDNSDomain).OnDelete(DeleteBehavior.Cascade);
            e.HasQueryFilter(x => x.DeletedAt == null);
        });

        // Alarms point at any resource by type name and id; ResourceId has no foreign key, so
        // nothing in the database ties it to an existing row.
        modelBuilder.Entity<OperatorAlarmEntity>(e =>
        {
            e.ToTable("operator_alarm");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.ResourceType).HasColumnName("resource_type").HasMaxLength(64).IsRequired();
            e.Property(x => x.ResourceId).HasColumnName("resource_id");
            e.Property(x => x.ResourceLabel).HasColumnName("resource_label").HasMaxLength(512).IsRequired();
            e.Property(x => x.AlarmKind).HasColumnName("alarm_kind").HasMaxLength(64).IsRequired();
            e.Property(x => x.SourceKind).HasColumnName("source_kind").HasMaxLength(64).IsRequired();
            e.Property(x => x.StatusKind).HasColumnName("status_kind").HasMaxLength(32).IsRequired();
            e.Property(x => x.Severity).HasColumnName("severity").IsRequired();
            e.Property(x => x.OpenedAtUtc).HasColumnName("opened_at_utc").IsRequired();
            e.Property(x => x.ResolvedAtUtc).HasColumnName("resolved_at_utc");
            e.Property(x => x.ResolvedByUserId).HasColumnName("resolved_by_user_id").HasMaxLength(256);
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at_utc").IsRequired();
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            // At most one open, live alarm per resource, source and kind; resolved alarms fall
            // outside the filter, so history can hold many rows for the same key. The filter
            // literal 'open' must match what is written to status_kind.
            e.HasIndex(x => new { x.ResourceType, x.ResourceId, x.SourceKind, x.AlarmKind })
                .IsUnique()
                .HasFilter("deleted_at IS NULL AND status_kind = 'open'");
            // Supports listing live alarms by status and opening time.
            e.HasIndex(x => new { x.StatusKind, x.OpenedAtUtc }).HasFilter("deleted_at IS NULL");
            e.HasIndex(x => new { x.ResourceType, x.ResourceId }).HasFilter("deleted_at IS NULL");
            e.HasQueryFilter(x => x.DeletedAt == null);
        });

        // One live CA-side status row per certificate, holding revocation details and check
        // scheduling.
        modelBuilder.Entity<CertificateCaStateEntity>(e =>
        {
            e.ToTable("certificate_ca_state");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.IdCertificate).HasColumnName("id_certificate");
            // Only a column is mapped for the backend id; no relationship is configured for it in
            // this method.
            e.Property(x => x.IdCaProfileBackend).HasColumnName("id_ca_profile_backend");
            e.Property(x => x.ProviderKind).HasColumnName("provider_kind").HasMaxLength(32).IsRequired();
            e.Property(x => x.StatusKind).HasColumnName("status_kind").HasMaxLength(16).IsRequired();
            e.Property(x => x.RevokedAtUtc).HasColumnName("revoked_at");
            e.Property(x => x.RevocationReason).HasColumnName("revocation_reason").HasMaxLength(1024);
            e.Property(x => x.LastCheckedAtUtc).HasColumnName("last_checked_at");
            e.Property(x => x.LastCheckError).HasColumnName("last_check_error").HasMaxLength(2048);
            e.Property(x => x.NextCheckAtUtc).HasColumnName("next_check_at");
            e.Property(x => x.CreatedAtUtc).HasColumnName("created_at").IsRequired();
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            e.HasIndex(x => x.IdCertificate).IsUnique().HasFilter("deleted_at IS NULL");
            // Composite index over status and next check time among live rows, suited to finding
            // rows of a given status whose check is due.
            e.HasIndex(x => new { x.StatusKind, x.NextCheckAtUtc }).HasFilter("deleted_at IS NULL");
            // Cascade: hard-deleting the certificate row removes its CA state row.
            e.HasOne(x => x.Certificate).WithMany().HasForeignKey(x => x.IdCertificate).OnDelete(DeleteBehavior.Cascade);
            e.HasQueryFilter(x => x.DeletedAt == null);
        });

        // Backends are ordered options under a CA profile, each naming a system CA kind and
        // optionally a credential secret.
        modelBuilder.Entity<CaProfileBackendEntity>(e =>
        {
            e.ToTable("ca_profile_backend");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.IdCaProfile).HasColumnName("id_ca_profile");
            e.Property(x => x.Priority).HasColumnName("priority").IsRequired();
            e.Property(x => x.SystemCaKind).HasColumnName("system_ca_kind").HasMaxLength(64).IsRequired();
            e.Property(x => x.IdCredentialSecret).HasColumnName("id_credential_secret");
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            // The query filter and the relationships can be declared in any order inside this
            // builder; EF Core applies them to the same entity type.
            e.HasQueryFilter(x => x.DeletedAt == null);
            // Cascade from the profile on a real delete; soft-deleting the profile leaves its
            // backend rows in place.
            e.HasOne(x => x.CaProfile)
                .WithMany(p => p.Backends)
                .HasForeignKey(x => x.IdCaProfile)
                .OnDelete(DeleteBehavior.Cascade);
            // SetNull: deleting the credential secret row clears the backend's link rather than
            // removing the backend.
            e.HasOne(x => x.CredentialSecret)
                .WithMany()
                .HasForeignKey(x => x.IdCredentialSecret)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<CaProfileEntity>(e =>
        {
            e.ToTable("ca_profile");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.Name).HasColumnName("name").HasMaxLength(256).IsRequired();
            e.Property(x => x.DeletedAt).HasColumnName("deleted_at");
            // Filtered to live rows, so a soft-deleted profile's name can be reused.
            e.HasIndex(x => x.Name).IsUnique().HasFilter("deleted_at IS NULL");
            e.HasQueryFilter(x => x.DeletedAt == null);
        });

        // Both calls receive the same builder after the entities above are configured; their own
        // mappings are defined in those classes.
        Persistence.Atlas.AtlasEntityConfiguration.Apply(modelBuilder);
        Persistence.Cloud.CloudEntityConfiguration.Apply(modelBuilder);
    }
}
