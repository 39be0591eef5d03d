/*
 * Adds key custody settings to the PostgreSQL schema and describes the full entity model that
 * results. Up adds a required key_custody text column to managed_certificate and to
 * certificate_policy, with existing rows filled from each column's database default, and adds two
 * nullable boolean columns to agent. Down drops those same four columns. BuildTargetModel gives EF
 * Core the complete model the database should match once Up has run: every table, column type and
 * length, default, index and foreign key. Up and Down share no state, and EF Core runs one or the
 * other for this step in the order fixed by the Migration attribute's id.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace AlreLio.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AlreLioDbContext))]
    [Migration("20260608145225_CertificateKeyCustody")]
    public class CertificateKeyCustody : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Up begins here. The new column is NOT NULL with a default, so PostgreSQL writes
            // 'tpm_preferred' into every existing row as the column is added, and the constraint
            // holds at once. Without a default, adding a NOT NULL column to a table that already
            // has rows fails. For example, a managed_certificate table with five rows ends with
            // five 'tpm_preferred' values. The default stays on the column after the migration,
            // and the model's HasDefaultValue relies on it for inserts that leave the value null.
            // maxLength 32 and varchar(32) agree, so longer strings are rejected by the database.
            migrationBuilder.AddColumn<string>(
                name: "key_custody",
                table: "managed_certificate",
                type: "character varying(32)",
                maxLength: 32,
                nullable: false,
                defaultValue: "tpm_preferred");

            // The same column on certificate_policy gets a different default, 'either'. After Up,
            // existing policies read 'either' while existing managed certificates read
            // 'tpm_preferred'. The defaults must stay in step with HasDefaultValue on each entity
            // in BuildTargetModel, or inserts that leave the value null will store something other
            // than the model expects.
            migrationBuilder.AddColumn<string>(
                name: "key_custody",
                table: "certificate_policy",
                type: "character varying(32)",
                maxLength: 32,
                nullable: false,
                defaultValue: "either");

            // Nullable with no default, so every existing agent row gets NULL and the column has
            // three possible states: NULL, true and false. The model maps it to bool?, so code
            // reading agents must handle the null case separately from false.
            migrationBuilder.AddColumn<bool>(
                name: "tpm_pkcs11_reported_available",
                table: "agent",
                type: "boolean",
                nullable: true);

            // Independent of the PKCS#11 column added above; the schema lets an agent hold a value
            // in one column and NULL or a different value in the other. Existing rows also start
            // as NULL here.
            migrationBuilder.AddColumn<bool>(
                name: "tpm_seal_reported_available",
                table: "agent",
                type: "boolean",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down begins here and reverses each AddColumn in the same order. None of the four
            // columns depends on another, so the order is not significant. Dropping discards the
            // stored values: running Down and then Up again refills key_custody from the defaults,
            // so a managed certificate set to any other custody value comes back as
            // 'tpm_preferred'.
            migrationBuilder.DropColumn(
                name: "key_custody",
                table: "managed_certificate");

            // Dropping the column also removes its 'either' default; a later Up re-creates both.
            migrationBuilder.DropColumn(
                name: "key_custody",
                table: "certificate_policy");

            // Any true or false values the agents reported are lost here; after a later Up they
            // read NULL again.
            migrationBuilder.DropColumn(
                name: "tpm_pkcs11_reported_available",
                table: "agent");

            // Last step of Down; afterwards the agent table has the columns it had before Up.
            migrationBuilder.DropColumn(
                name: "tpm_seal_reported_available",
                table: "agent");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // BuildTargetModel starts here. MaxIdentifierLength 63 matches PostgreSQL's limit on
            // identifier length, and EF Core shortens names it builds itself, such as index and
            // constraint names, to fit it. ProductVersion is metadata about the EF Core build used
            // to capture the model and changes no schema.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.0-preview.2.25163.8")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Tells the Npgsql provider that database-generated integer keys use identity columns
            // that are generated by default. Every key in this model is a uuid, so the convention
            // is set but no column here takes an identity.
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            // Agent credential rows. Each belongs to one agent through id_agent and carries
            // thumbprint, fingerprint, validity and lifecycle timestamps. The relationship to the
            // agent is configured further down, once all entity types are declared.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentCredentialEntity", b =>
                {
                    // A Guid key marked ValueGeneratedOnAdd gets its value from EF Core on the
                    // client when the entity is added with an empty Id; the column has no database
                    // default, so raw SQL inserts must supply an id.
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    // Nullable because the file disables nullable reference annotations and there
                    // is no IsRequired call; in this model a string property is optional unless
                    // IsRequired appears.
                    _ = b.Property<string>("CustodyProfile")
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("custody_profile");

                    // Soft-delete marker. Rows are kept with deleted_at set, and the filtered
                    // index on the thumbprint below leaves out rows where it is not NULL.
                    _ = b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    // Guid is a value type, so this foreign key is required without an IsRequired
                    // call; the same holds for every non-nullable DateTime, int and bool in the
                    // model.
                    _ = b.Property<Guid>("IdAgent")
                        .HasColumnType("uuid")
                        .HasColumnName("id_agent");

                    _ = b.Property<DateTime>("IssuedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("issued_at");

                    // Property and column names differ: NotAfterUtc is stored as not_after,
                    // IssuedAtUtc as issued_at and RevokedAtUtc as revoked_at. Raw SQL, including
                    // index filters, must use the column names.
                    _ = b.Property<DateTime>("NotAfterUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("not_after");

                    // Optional, at most 64 characters, the exact length of a SHA-256 digest
                    // written as hex.
                    _ = b.Property<string>("PublicKeyFingerprintSha256")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("public_key_fingerprint_sha256");

                    _ = b.Property<DateTime?>("RevokedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("revoked_at");

                    // Unlike issued_at and revoked_at, this column keeps the _utc suffix,
                    // superseded_at_utc, so column names cannot be derived from property names by
                    // one rule.
                    _ = b.Property<DateTime?>("SupersededAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("superseded_at_utc");

                    // Required and limited to 64 characters, the length of a hex SHA-256 digest.
                    _ = b.Property<string>("ThumbprintSha256")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("thumbprint_sha256");

                    _ = b.HasKey("Id");

                    // Non-unique, so an agent can own many credential rows; the index serves
                    // lookups by agent and the cascade from agent deletes.
                    _ = b.HasIndex("IdAgent");

                    // Filtered index: only rows where both revoked_at and deleted_at are NULL are
                    // entered, so it serves queries that carry the same condition. It is not
                    // unique, so it speeds those lookups without constraining the thumbprint
                    // values.
                    _ = b.HasIndex("ThumbprintSha256")
                        .HasFilter("revoked_at IS NULL AND deleted_at IS NULL");

                    // Passing a null schema leaves the table in the connection's default schema;
                    // the same applies to every ToTable call below.
                    _ = b.ToTable("agent_credential", (string)null);
                });

            // Enrollment tokens for an agent. The token is held only as a hash in token_hash, and
            // each row has creation, expiry and optional consumption times.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentEnrollmentTokenEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    // Nullable, unlike created_at and expires_at, which are required because
                    // DateTime is a non-nullable value type.
                    _ = b.Property<DateTime?>("ConsumedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("consumed_at");

                    _ = b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    _ = b.Property<DateTime>("ExpiresAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("expires_at");

                    _ = b.Property<Guid>("IdAgent")
                        .HasColumnType("uuid")
                        .HasColumnName("id_agent");

                    // Required, up to 128 characters. The column stores the hash string as given;
                    // nothing in the model computes it.
                    _ = b.Property<string>("TokenHash")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("token_hash");

                    _ = b.HasKey("Id");

                    // Supports lookups by agent and the cascade delete from the agent table.
                    _ = b.HasIndex("IdAgent");

                    _ = b.ToTable("agent_enrollment_token", (string)null);
                });

            // Agent rows. Credentials, enrollment tokens, group memberships, observations,
            // certificates and certificate requests all reference this table with cascading
            // deletes, so removing an agent row removes all of those with it.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    // Optional, up to 32 characters; the model sets no default and no allowed
                    // values.
                    _ = b.Property<string>("AttestationStatus")
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("attestation_status");

                    _ = b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    // Soft-delete marker; the unique index on name below applies only to rows
                    // where it is NULL.
                    _ = b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    _ = b.Property<string>("Description")
                        .HasMaxLength(1024)
                        .HasColumnType("character varying(1024)")
                        .HasColumnName("description");

                    // Same width, 32 characters, as custody_profile on credentials and key_custody
                    // on policies and managed certificates.
                    _ = b.Property<string>("IdentityCustodyProfile")
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("identity_custody_profile");

                    _ = b.Property<DateTime?>("LastSeenAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_seen_at_utc");

                    // 45 characters is the longest textual form of an IPv6 address with an
                    // embedded IPv4 part, so any IPv4 or IPv6 address string fits.
                    _ = b.Property<string>("LastSeenIp")
                        .HasMaxLength(45)
                        .HasColumnType("character varying(45)")
                        .HasColumnName("last_seen_ip");

                    // Required, up to 256 characters; unique only among rows that are not
                    // soft-deleted.
                    _ = b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("name");

                    _ = b.Property<string>("NodeFingerprint")
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("node_fingerprint");

                    // ValueGeneratedOnAdd with HasDefaultValue(0) makes EF Core leave the column
                    // out of an INSERT when the property holds the CLR default 0, so the database
                    // default fills it. Since both are 0 the result is the same: a new agent with
                    // PolicyVersion 0 stores 0, and one with 3 sends and stores 3.
                    _ = b.Property<int>("PolicyVersion")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(0)
                        .HasColumnType("integer")
                        .HasColumnName("policy_version");

                    _ = b.Property<string>("PublicKeyFingerprintSha256")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("public_key_fingerprint_sha256");

                    _ = b.Property<DateTime?>("SetupFailedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("setup_failed_at_utc");

                    // Required, up to 16 characters, with no default in the model, so every insert
                    // must supply it.
                    _ = b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("status");

                    // The two columns added by Up. bool? matches nullable: true there, so NULL,
                    // true and false all round-trip.
                    _ = b.Property<bool?>("TpmPkcs11ReportedAvailable")
                        .HasColumnType("boolean")
                        .HasColumnName("tpm_pkcs11_reported_available");

                    _ = b.Property<bool?>("TpmSealReportedAvailable")
                        .HasColumnType("boolean")
                        .HasColumnName("tpm_seal_reported_available");

                    _ = b.HasKey("Id");

                    // Unique among live rows only. Two agents both named web-01 can exist if one
                    // of them has deleted_at set, but a second live web-01 is rejected, and
                    // restoring a deleted one fails while another live row has that name.
                    _ = b.HasIndex("Name")
                        .IsUnique()
                        .HasFilter("deleted_at IS NULL");

                    _ = b.ToTable("agent", (string)null);
                });

            // Group membership rows linking an agent to an agent group. They use their own uuid
            // key rather than a composite key, and they carry a source_kind and their own
            // soft-delete column.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentGroupAgentEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    _ = b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    _ = b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    // Column is agent_id, not id_agent as in the credential and certificate
                    // tables; the group column likewise is agent_group_id.
                    _ = b.Property<Guid>("IdAgent")
                        .HasColumnType("uuid")
                        .HasColumnName("agent_id");

                    _ = b.Property<Guid>("IdAgentGroup")
                        .HasColumnType("uuid")
                        .HasColumnName("agent_group_id");

                    // Required, up to 16 characters; the model does not fix its values.
                    _ = b.Property<string>("SourceKind")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("source_kind");

                    _ = b.HasKey("Id");

                    // Separate index on the agent column because the unique index below is led by
                    // the group column, and a B-tree index helps little for lookups on its second
                    // column alone.
                    _ = b.HasIndex("IdAgent");

                    // Unique among live rows: an agent can be a member of a given group only once
                    // at a time. A soft-deleted membership does not block adding the same pair
                    // again.
                    _ = b.HasIndex("IdAgentGroup", "IdAgent")
                        .IsUnique()
                        .HasFilter("deleted_at IS NULL");

                    _ = b.ToTable("agent_group_agent", (string)null);
                });

            // Conditions belonging to an agent group, each holding a parameter name and a regex
            // string. They are deleted with their group.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentGroupConditionEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    _ = b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    _ = b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    _ = b.Property<Guid>("IdAgentGroup")
                        .HasColumnType("uuid")
                        .HasColumnName("agent_group_id");

                    // Required, up to 128 characters.
                    _ = b.Property<string>("Parameter")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("parameter");

                    // Required, up to 2048 characters; the schema stores the pattern as text and
                    // does not check it.
                    _ = b.Property<string>("Regex")
                        .IsRequired()
                        .HasMaxLength(2048)
                        .HasColumnType("character varying(2048)")
                        .HasColumnName("regex");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("IdAgentGroup");

                    _ = b.ToTable("agent_group_condition", (string)null);
                });

            // Agent groups. Each has a condition mode, a kind, a name that is unique among live
            // rows, and refresh and update times. Members, conditions and policy grants hang off
            // it.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentGroupEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    // Required, at most 8 characters, with no default.
                    _ = b.Property<string>("ConditionMode")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("character varying(8)")
                        .HasColumnName("condition_mode");

                    _ = b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    _ = b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    _ = b.Property<string>("Description")
                        .HasMaxLength(1024)
                        .HasColumnType("character varying(1024)")
                        .HasColumnName("description");

                    _ = b.Property<string>("GroupKind")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("group_kind");

                    _ = b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("name");

                    // Nullable, while updated_at is required because it is a plain DateTime.
                    _ = b.Property<DateTime?>("RefreshedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("refreshed_at");

                    _ = b.Property<DateTime>("UpdatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at");

                    _ = b.HasKey("Id");

                    // Same live-only uniqueness as agent names: a soft-deleted group frees its
                    // name for reuse.
                    _ = b.HasIndex("Name")
                        .IsUnique()
                        .HasFilter("deleted_at IS NULL");

                    _ = b.ToTable("agent_group", (string)null);
                });

            // Certificate authorities for agent identity. Each stores its certificate in DER form
            // with subject name, thumbprint and validity, and points to an encrypted key secret
            // and to a platform certificate authority. Both references use Restrict on delete.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentIdentityCertificateAuthorityEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    // bytea has no length limit here; the whole DER encoding is stored in the row.
                    _ = b.Property<byte[]>("CertificateDer")
                        .IsRequired()
                        .HasColumnType("bytea")
                        .HasColumnName("certificate_der");

                    _ = b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    // Required, up to 512 characters.
                    _ = b.Property<string>("DistinguishedName")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("distinguished_name");

                    // Required link to an encrypted_secret row holding the key. The Restrict rule
                    // further down blocks deleting that secret while this row exists.
                    _ = b.Property<Guid>("IdCaKeySecret")
                        .HasColumnType("uuid")
                        .HasColumnName("id_ca_key_secret");

                    _ = b.Property<Guid>("IdPlatformCa")
                        .HasColumnType("uuid")
                        .HasColumnName("id_platform_ca");

                    // Both validity bounds are required timestamps; the model does not enforce any
                    // order between not_before and not_after.
                    _ = b.Property<DateTime>("NotAfterUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("not_after");

                    _ = b.Property<DateTime>("NotBeforeUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("not_before");

                    _ = b.Property<string>("ThumbprintSha256")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("thumbprint_sha256");

                    _ = b.HasKey("Id");

                    // Indexes on both foreign keys, so checks made when a referenced secret or
                    // platform authority is deleted can find referencing rows.
                    _ = b.HasIndex("IdCaKeySecret");

                    _ = b.HasIndex("IdPlatformCa");

                    _ = b.ToTable("agent_identity_certificate_authority", (string)null);
                });

            // Observed facts about an agent: hostname, OS and kernel string.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentObservationEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    _ = b.Property<string>("Hostname")
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("hostname");

                    // Column agent_id, as in the membership table.
                    _ = b.Property<Guid>("IdAgent")
                        .HasColumnType("uuid")
                        .HasColumnName("agent_id");

                    _ = b.Property<string>("OS")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("os");

                    _ = b.Property<string>("OSKernel")
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("os_kernel");

                    _ = b.HasKey("Id");

                    // Unique on the agent column, so each agent has at most one observation row,
                    // even though the relationship below is declared with WithMany.
                    _ = b.HasIndex("IdAgent")
                        .IsUnique();

                    _ = b.ToTable("agent_observation", (string)null);
                });

            // Backends of a CA profile, each with an integer priority, a system_ca_kind string and
            // an optional credential secret. They are deleted with their profile.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CaProfileBackendEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    _ = b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    _ = b.Property<Guid>("IdCaProfile")
                        .HasColumnType("uuid")
                        .HasColumnName("id_ca_profile");

                    // Optional; deleting the referenced encrypted secret sets this back to NULL
                    // instead of removing the backend.
                    _ = b.Property<Guid?>("IdCredentialSecret")
                        .HasColumnType("uuid")
                        .HasColumnName("id_credential_secret");

                    // Required int with no database default; the model does not say whether lower
                    // or higher values come first.
                    _ = b.Property<int>("Priority")
                        .HasColumnType("integer")
                        .HasColumnName("priority");

                    _ = b.Property<string>("SystemCaKind")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("system_ca_kind");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("IdCaProfile");

                    _ = b.HasIndex("IdCredentialSecret");

                    _ = b.ToTable("ca_profile_backend", (string)null);
                });

            // CA profiles: a name that is unique among live rows, plus a backends collection.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CaProfileEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    _ = b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    _ = b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("name");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("Name")
                        .IsUnique()
                        .HasFilter("deleted_at IS NULL");

                    _ = b.ToTable("ca_profile", (string)null);
                });

            // CA-side state per certificate: provider kind, status kind, check times, last error
            // and revocation details.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CertificateCaStateEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    _ = b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    _ = b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    // Nullable uuid with no relationship configured in this model, so the database
                    // does not check that the referenced backend exists.
                    _ = b.Property<Guid?>("IdCaProfileBackend")
                        .HasColumnType("uuid")
                        .HasColumnName("id_ca_profile_backend");

                    _ = b.Property<Guid>("IdCertificate")
                        .HasColumnType("uuid")
                        .HasColumnName("id_certificate");

                    // Up to 2048 characters of error text from the last check.
                    _ = b.Property<string>("LastCheckError")
                        .HasMaxLength(2048)
                        .HasColumnType("character varying(2048)")
                        .HasColumnName("last_check_error");

                    _ = b.Property<DateTime?>("LastCheckedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_checked_at");

                    _ = b.Property<DateTime?>("NextCheckAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("next_check_at");

                    _ = b.Property<string>("ProviderKind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("provider_kind");

                    _ = b.Property<string>("RevocationReason")
                        .HasMaxLength(1024)
                        .HasColumnType("character varying(1024)")
                        .HasColumnName("revocation_reason");

                    _ = b.Property<DateTime?>("RevokedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("revoked_at");

                    // Required, up to 16 characters; it leads the composite index below.
                    _ = b.Property<string>("StatusKind")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("status_kind");

                    _ = b.HasKey("Id");

                    // Unique among live rows, so a certificate has at most one non-deleted state
                    // row. Soft-deleted rows for the same certificate can remain beside it.
                    _ = b.HasIndex("IdCertificate")
                        .IsUnique()
                        .HasFilter("deleted_at IS NULL");

                    // Composite index led by status_kind and then next_check_at, limited to live
                    // rows. It serves queries that match a status exactly and filter or sort on
                    // the next check time.
                    _ = b.HasIndex("StatusKind", "NextCheckAtUtc")
                        .HasFilter("deleted_at IS NULL");

                    _ = b.ToTable("certificate_ca_state", (string)null);
                });

            // Issued certificates. Each belongs to an agent and to exactly one certificate
            // request, may belong to a managed certificate, and may point to a predecessor and a
            // successor certificate. It also carries key, subject, storage, revocation and rekey
            // fields.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CertificateEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    // Both thumbprint columns allow 128 characters, twice the length of a hex
                    // SHA-256 digest; both are optional.
                    _ = b.Property<string>("CertificateThumbprintSha256")
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("certificate_thumbprint_sha256");

                    _ = b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    _ = b.Property<string>("CsrPublicKeyThumbprintSha256")
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("csr_public_key_thumbprint_sha256");

                    _ = b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    _ = b.Property<Guid>("IdAgent")
                        .HasColumnType("uuid")
                        .HasColumnName("id_agent");

                    // Required, and unique through the index below, which makes this side
                    // one-to-one with certificate_request.
                    _ = b.Property<Guid>("IdCertificateRequest")
                        .HasColumnType("uuid")
                        .HasColumnName("id_certificate_request");

                    _ = b.Property<Guid?>("IdManagedCertificate")
                        .HasColumnType("uuid")
                        .HasColumnName("id_managed_certificate");

                    // Plain nullable uuid: no relationship is configured for it, so the database
                    // does not check it against certificate_request.
                    _ = b.Property<Guid?>("IdPendingReplacementRequest")
                        .HasColumnType("uuid")
                        .HasColumnName("id_pending_replacement_request");

                    // Predecessor and successor are self-references configured with SetNull, so
                    // deleting one certificate clears the link on the other rather than deleting
                    // it.
                    _ = b.Property<Guid?>("IdPredecessorCertificate")
                        .HasColumnType("uuid")
                        .HasColumnName("id_predecessor_certificate");

                    _ = b.Property<Guid?>("IdSuccessorCertificate")
                        .HasColumnType("uuid")
                        .HasColumnName("id_successor_certificate");

                    // JSON stored as text, so PostgreSQL does not validate it, unlike the jsonb
                    // columns on the DNS tables.
                    _ = b.Property<string>("IssuedSubjectJson")
                        .HasColumnType("text")
                        .HasColumnName("issued_subject_json");

                    // Required with no default here, unlike key_algorithm on policies and
                    // requests, which default to 'either'.
                    _ = b.Property<string>("KeyAlgorithm")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("key_algorithm");

                    _ = b.Property<string>("KeySource")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("key_source");

                    _ = b.Property<DateTime>("NotAfterUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("not_after");

                    _ = b.Property<DateTime>("NotBeforeUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("not_before");

                    // Property OperationalStatusKind maps to the column status_kind, with database
                    // default 'ok'. Because of ValueGeneratedOnAdd, a null property value is left
                    // out of the INSERT and the row stores 'ok'. The filter on the unique index
                    // below names status_kind, so renaming the column means changing that filter
                    // text too.
                    _ = b.Property<string>("OperationalStatusKind")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasDefaultValue("ok")
                        .HasColumnName("status_kind");

                    // Up to 1024 characters; nullable.
                    _ = b.Property<string>("PendingRevocationReason")
                        .HasMaxLength(1024)
                        .HasColumnType("character varying(1024)")
                        .HasColumnName("pending_revocation_reason");

                    // Required, up to 512 characters; it appears in both composite indexes with
                    // id_agent.
                    _ = b.Property<string>("PrimaryDNSName")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("primary_dns_name");

                    _ = b.Property<string>("RekeyErrorMessage")
                        .HasMaxLength(2048)
                        .HasColumnType("character varying(2048)")
                        .HasColumnName("rekey_error_message");

                    // Nullable time for the next revocation attempt during a rekey; the model
                    // places no rule on it.
                    _ = b.Property<DateTime?>("RekeyNextRevokeAttemptAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("rekey_next_revoke_attempt_at");

                    // Same default-0 pattern as policy_version: a new row whose count is 0 leaves
                    // the column out of the INSERT and gets 0 from the database.
                    _ = b.Property<int>("RekeyRevokeAttemptCount")
                        .ValueGeneratedOnAdd()
                        .HasDefaultValue(0)
                        .HasColumnType("integer")
                        .HasColumnName("rekey_revoke_attempt_count");

                    _ = b.Property<DateTime?>("RekeyStartedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("rekey_started_at");

                    _ = b.Property<DateTime?>("ScheduledRevokeAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("scheduled_revoke_at");

                    // Required, up to 1024 characters.
                    _ = b.Property<string>("StorageRelativePath")
                        .IsRequired()
                        .HasMaxLength(1024)
                        .HasColumnType("character varying(1024)")
                        .HasColumnName("storage_relative_path");

                    // Optional, up to 16 characters; the model does not fix its values.
                    _ = b.Property<string>("SuccessorKind")
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("successor_kind");

                    _ = b.HasKey("Id");

                    // Unique and unfiltered, so even soft-deleted certificates keep their request
                    // id to themselves.
                    _ = b.HasIndex("IdCertificateRequest")
                        .IsUnique();

                    _ = b.HasIndex("IdManagedCertificate");

                    // Indexes on the self-referencing keys let SetNull find the rows that point at
                    // a deleted certificate.
                    _ = b.HasIndex("IdPredecessorCertificate");

                    _ = b.HasIndex("IdSuccessorCertificate");

                    // Unique only for rows that are live and have status_kind
                    // 'pending_rekey_issuance'. So an agent can have at most one such row per
                    // primary DNS name, while rows in any other status, or soft-deleted ones, can
                    // share the pair freely.
                    _ = b.HasIndex("IdAgent", "PrimaryDNSName")
                        .IsUnique()
                        .HasFilter("deleted_at IS NULL AND status_kind = 'pending_rekey_issuance'");

                    // Non-unique index over agent, name and deleted_at, serving lookups by agent
                    // and name that also test whether deleted_at is NULL.
                    _ = b.HasIndex("IdAgent", "PrimaryDNSName", "DeletedAt");

                    _ = b.ToTable("certificate", (string)null);
                });

            // Certificate policies: matching rules such as a DNS pattern or exact name, domain,
            // environment tag and wildcard flag; subject fields; key algorithm, source and
            // custody; and a priority and enabled flag. Agent groups get policies through grants.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CertificatePolicyEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    // Required int with no default; the model gives no meaning to its values.
                    _ = b.Property<int>("AllowedActions")
                        .HasColumnType("integer")
                        .HasColumnName("allowed_actions");

                    // Optional pattern, up to 512 characters; primary_dns_name_exact below has the
                    // same width and is also optional.
                    _ = b.Property<string>("DNSNamePattern")
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("dns_name_pattern");

                    _ = b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    _ = b.Property<string>("Description")
                        .HasMaxLength(1024)
                        .HasColumnType("character varying(1024)")
                        .HasColumnName("description");

                    // Required bool with no default; false is a real value and is sent on insert.
                    _ = b.Property<bool>("Enabled")
                        .HasColumnType("boolean")
                        .HasColumnName("enabled");

                    _ = b.Property<string>("EnvironmentTag")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("environment_tag");

                    // Optional references. Deleting the referenced CA profile or DNS domain sets
                    // these to NULL and leaves the policy in place.
                    _ = b.Property<Guid?>("IdCaProfile")
                        .HasColumnType("uuid")
                        .HasColumnName("id_ca_profile");

                    _ = b.Property<Guid?>("IdDNSDomain")
                        .HasColumnType("uuid")
                        .HasColumnName("id_dns_domain");

                    // Default 'either'; a null property value is left out of the INSERT and stored
                    // as 'either'.
                    _ = b.Property<string>("KeyAlgorithm")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasDefaultValue("either")
                        .HasColumnName("key_algorithm");

                    // The column added by Up. The default 'either' matches defaultValue there, so
                    // a policy inserted with KeyCustody null stores 'either', the same value
                    // existing policies received.
                    _ = b.Property<string>("KeyCustody")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasDefaultValue("either")
                        .HasColumnName("key_custody");

                    // Required with no default, unlike key_algorithm and key_custody.
                    _ = b.Property<string>("KeySource")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("key_source");

                    _ = b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("name");

                    _ = b.Property<string>("PrimaryDNSNameExact")
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("primary_dns_name_exact");

                    _ = b.Property<int>("Priority")
                        .HasColumnType("integer")
                        .HasColumnName("priority");

                    // Common name, organization and unit are capped at 64 characters, locality and
                    // state at 128, and country at 2. These match the usual upper bounds for those
                    // X.509 name attributes.
                    _ = b.Property<string>("SubjectCommonName")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("subject_common_name");

                    // Two characters, the length of a two-letter country code.
                    _ = b.Property<string>("SubjectCountry")
                        .HasMaxLength(2)
                        .HasColumnType("character varying(2)")
                        .HasColumnName("subject_country");

                    _ = b.Property<string>("SubjectLocality")
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("subject_locality");

                    _ = b.Property<string>("SubjectOrganization")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("subject_organization");

                    _ = b.Property<string>("SubjectOrganizationalUnit")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("subject_organizational_unit");

                    _ = b.Property<string>("SubjectState")
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("subject_state");

                    // Required bool with no default.
                    _ = b.Property<bool>("WildcardAllowed")
                        .HasColumnType("boolean")
                        .HasColumnName("wildcard_allowed");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("IdCaProfile");

                    _ = b.HasIndex("IdDNSDomain");

                    _ = b.ToTable("certificate_policy", (string)null);
                });

            // Grants linking an agent group to a certificate policy, with an optional expiry. The
            // table has no soft-delete column.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CertificatePolicyGrantEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    _ = b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    // Nullable; the schema does not compare it with any clock.
                    _ = b.Property<DateTime?>("ExpiresAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("expires_at");

                    _ = b.Property<Guid>("IdAgentGroup")
                        .HasColumnType("uuid")
                        .HasColumnName("id_agent_group");

                    _ = b.Property<Guid>("IdCertificatePolicy")
                        .HasColumnType("uuid")
                        .HasColumnName("id_certificate_policy");

                    _ = b.HasKey("Id");

                    // Separate index on the policy column because the unique pair index is led by
                    // the group column.
                    _ = b.HasIndex("IdCertificatePolicy");

                    // Unique and unfiltered: a group can hold a given policy once. Granting it
                    // again means updating or deleting the existing row, as no deleted_at column
                    // exists to retire it.
                    _ = b.HasIndex("IdAgentGroup", "IdCertificatePolicy")
                        .IsUnique();

                    _ = b.ToTable("certificate_policy_grant", (string)null);
                });

            // Certificate requests from an agent, with primary name, SAN JSON, key settings,
            // status, failure reason and links to a CA profile, the backend used, a CSR secret, a
            // managed certificate and a task.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CertificateRequestEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    _ = b.Property<DateTime?>("CompletedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("completed_at");

                    _ = b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    // Optional JSON stored as text.
                    _ = b.Property<string>("CsrSubjectOverrideJson")
                        .HasColumnType("text")
                        .HasColumnName("csr_subject_override_json");

                    _ = b.Property<string>("FailureReason")
                        .HasMaxLength(1024)
                        .HasColumnType("character varying(1024)")
                        .HasColumnName("failure_reason");

                    _ = b.Property<Guid>("IdAgent")
                        .HasColumnType("uuid")
                        .HasColumnName("id_agent");

                    // These two foreign keys are configured below without navigation properties;
                    // the columns still get SetNull foreign keys.
                    _ = b.Property<Guid?>("IdCaProfile")
                        .HasColumnType("uuid")
                        .HasColumnName("id_ca_profile");

                    _ = b.Property<Guid?>("IdCaProfileBackendUsed")
                        .HasColumnType("uuid")
                        .HasColumnName("id_ca_profile_backend_used");

                    // Optional link to an encrypted secret; deleting the secret clears it.
                    _ = b.Property<Guid?>("IdCsrSecret")
                        .HasColumnType("uuid")
                        .HasColumnName("id_csr_secret");

                    _ = b.Property<Guid?>("IdManagedCertificate")
                        .HasColumnType("uuid")
                        .HasColumnName("id_managed_certificate");

                    _ = b.Property<Guid?>("IdProcessingAlreLioTask")
                        .HasColumnType("uuid")
                        .HasColumnName("id_processing_alrelio_task");

                    // Default 'either', handled as on policies: a null property value is left to
                    // the database default.
                    _ = b.Property<string>("KeyAlgorithm")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasDefaultValue("either")
                        .HasColumnName("key_algorithm");

                    _ = b.Property<string>("KeySource")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("key_source");

                    _ = b.Property<string>("PrimaryDNSName")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("primary_dns_name");

                    // Required, up to 16 characters.
                    _ = b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("status");

                    // Required text; an empty JSON array is still a value, but NULL is rejected.
                    _ = b.Property<string>("SubjectAlternativeNamesJson")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("subject_alternative_names_json");

                    _ = b.HasKey("Id");

                    // One index per foreign key, so deletes in referenced tables can find the
                    // requests that point at them.
                    _ = b.HasIndex("IdAgent");

                    _ = b.HasIndex("IdCaProfile");

                    _ = b.HasIndex("IdCaProfileBackendUsed");

                    _ = b.HasIndex("IdCsrSecret");

                    _ = b.HasIndex("IdManagedCertificate");

                    _ = b.HasIndex("IdProcessingAlreLioTask");

                    _ = b.ToTable("certificate_request", (string)null);
                });

            // Task rows, mapped to the table "task". Each has a type, a status, a required JSON
            // payload, optional previous state, a requester, timing and an error message. Its time
            // properties carry no Utc suffix and map to created_at, started_at and completed_at.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AlreLioTaskEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    _ = b.Property<DateTime?>("CompletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("completed_at");

                    // Up to 64 characters; the same width is used for correlation_id on DNS
                    // applies and operator audit rows.
                    _ = b.Property<string>("CorrelationId")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("correlation_id");

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    // Up to 4096 characters of error text.
                    _ = b.Property<string>("ErrorMessage")
                        .HasMaxLength(4096)
                        .HasColumnType("character varying(4096)")
                        .HasColumnName("error_message");

                    // Required text; a task cannot be stored without a payload string.
                    _ = b.Property<string>("PayloadJson")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("payload_json");

                    _ = b.Property<string>("PreviousStateJson")
                        .HasColumnType("text")
                        .HasColumnName("previous_state_json");

                    // Required, up to 256 characters.
                    _ = b.Property<string>("RequestedBy")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("requested_by");

                    _ = b.Property<DateTime?>("StartedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("started_at");

                    _ = b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("status");

                    _ = b.Property<string>("TaskType")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("task_type");

                    _ = b.HasKey("Id");

                    // Two single-column indexes, one for ordering or filtering by creation time
                    // and one for filtering by task type.
                    _ = b.HasIndex("CreatedAt");

                    _ = b.HasIndex("TaskType");

                    _ = b.ToTable("task", (string)null);
                });

            // Ordered log lines for a task, each with a kind, text of up to 8192 characters and a
            // sequence number. They are deleted with their task.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AlreLioTaskLogEntryEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    _ = b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    _ = b.Property<Guid>("IdAlreLioTask")
                        .HasColumnType("uuid")
                        .HasColumnName("id_alrelio_task");

                    _ = b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("kind");

                    // Required int with no database default; the writer must choose it, and the
                    // unique index below rejects a second line with the same number for a task.
                    _ = b.Property<int>("Sequence")
                        .HasColumnType("integer")
                        .HasColumnName("sequence");

                    _ = b.Property<string>("Text")
                        .IsRequired()
                        .HasMaxLength(8192)
                        .HasColumnType("character varying(8192)")
                        .HasColumnName("text");

                    _ = b.HasKey("Id");

                    // Unique per task and sequence: writing sequence 3 twice for one task fails on
                    // the second insert, while another task can use 3 as well.
                    _ = b.HasIndex("IdAlreLioTask", "Sequence")
                        .IsUnique();

                    _ = b.ToTable("alrelio_task_log_entry", (string)null);
                });

            // DNS domains with a name, an optional email and a bigint revision counter. Records,
            // provider links, sync applies and managed certificates hang off it.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSDomainEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    _ = b.Property<string>("DNSName")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("dns_name");

                    // long maps to bigint and is required, with no default.
                    _ = b.Property<long>("DesiredStateRevision")
                        .HasColumnType("bigint")
                        .HasColumnName("desired_state_revision");

                    _ = b.Property<string>("Email")
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("email");

                    _ = b.HasKey("Id");

                    // Unique and unfiltered, since the domain table has no soft-delete column: a
                    // name can appear only once in the table at all.
                    _ = b.HasIndex("DNSName")
                        .IsUnique();

                    _ = b.ToTable("dns_domain", (string)null);
                });

            // Links between DNS domains and DNS providers, stored in dns_domain_dns_provider with
            // columns dns_domain_id and dns_provider_id.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSDomainProviderLinkEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    _ = b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    _ = b.Property<Guid>("IdDNSDomain")
                        .HasColumnType("uuid")
                        .HasColumnName("dns_domain_id");

                    _ = b.Property<Guid>("IdDNSProvider")
                        .HasColumnType("uuid")
                        .HasColumnName("dns_provider_id");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("IdDNSProvider");

                    // Unique among live links: a domain and provider can be linked once at a time,
                    // and a soft-deleted link does not block re-linking. The separate provider
                    // index above covers lookups by provider alone.
                    _ = b.HasIndex("IdDNSDomain", "IdDNSProvider")
                        .IsUnique()
                        .HasFilter("deleted_at IS NULL");

                    _ = b.ToTable("dns_domain_dns_provider", (string)null);
                });

            // DNS providers: type, capability kind, sync status and times, a server address,
            // optional port and key settings, and an optional encrypted credential.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSProviderEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    _ = b.Property<string>("CapabilityKind")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("capability_kind");

                    _ = b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    _ = b.Property<string>("ExternalSyncStatus")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("external_sync_status");

                    // Property IdEncryptedSecret maps to credential_secret_id. Deleting that
                    // secret sets it to NULL.
                    _ = b.Property<Guid?>("IdEncryptedSecret")
                        .HasColumnType("uuid")
                        .HasColumnName("credential_secret_id");

                    _ = b.Property<DateTime?>("LastSyncAttemptAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_sync_attempt_at");

                    _ = b.Property<DateTime?>("LastSyncedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_synced_at");

                    _ = b.Property<string>("Name")
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("name");

                    _ = b.Property<string>("ProviderType")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("provider_type");

                    // Optional integer stored as a plain 32-bit column.
                    _ = b.Property<int?>("RndcPort")
                        .HasColumnType("integer")
                        .HasColumnName("rndc_port");

                    _ = b.Property<string>("ServerAddress")
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("server_address");

                    // Both key settings are optional; the algorithm allows 64 characters and the
                    // key name 256.
                    _ = b.Property<string>("TsigAlgorithm")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("tsig_algorithm");

                    _ = b.Property<string>("TsigKeyName")
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("tsig_key_name");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("IdEncryptedSecret");

                    _ = b.ToTable("dns_provider", (string)null);
                });

            // DNS records of a domain: name, type, content, optional priority and TTL, origin, and
            // an optional source provider.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSRecordEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    _ = b.Property<string>("Content")
                        .IsRequired()
                        .HasMaxLength(4096)
                        .HasColumnType("character varying(4096)")
                        .HasColumnName("content");

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    _ = b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    _ = b.Property<Guid>("IdDNSDomain")
                        .HasColumnType("uuid")
                        .HasColumnName("dns_domain_id");

                    // Property IdDNSProvider maps to source_provider_id. With SetNull, deleting
                    // the provider keeps its records and clears this column.
                    _ = b.Property<Guid?>("IdDNSProvider")
                        .HasColumnType("uuid")
                        .HasColumnName("source_provider_id");

                    _ = b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("name");

                    // Required, up to 16 characters; the model does not fix its values.
                    _ = b.Property<string>("Origin")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("origin");

                    _ = b.Property<int?>("Priority")
                        .HasColumnType("integer")
                        .HasColumnName("priority");

                    _ = b.Property<string>("RecordType")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("record_type");

                    _ = b.Property<int?>("TtlSeconds")
                        .HasColumnType("integer")
                        .HasColumnName("ttl_seconds");

                    _ = b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("IdDNSDomain");

                    _ = b.HasIndex("IdDNSProvider");

                    // Non-unique composite index over domain, name, type, content and priority. It
                    // speeds exact matches of a record but does not stop duplicates, and rows with
                    // NULL priority are included.
                    _ = b.HasIndex("IdDNSDomain", "Name", "RecordType", "Content", "Priority");

                    _ = b.ToTable("dns_record", (string)null);
                });

            // Per-record decisions inside a DNS sync apply: the rrset, the value, the choice made,
            // the database change applied, the provider outcome and JSON pre-images.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSSyncApplyDecisionEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    // Required, up to 32 characters; choice and provider_outcome_state below allow
                    // 24.
                    _ = b.Property<string>("AppliedDbChange")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("applied_db_change");

                    _ = b.Property<string>("Choice")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("character varying(24)")
                        .HasColumnName("choice");

                    _ = b.Property<Guid>("IdDNSProvider")
                        .HasColumnType("uuid")
                        .HasColumnName("dns_provider_id");

                    // Property IdDNSRecord maps to affected_record_id; no relationship is
                    // configured for it, so the database does not check it against dns_record.
                    _ = b.Property<Guid?>("IdDNSRecord")
                        .HasColumnType("uuid")
                        .HasColumnName("affected_record_id");

                    _ = b.Property<Guid>("IdDNSSyncApply")
                        .HasColumnType("uuid")
                        .HasColumnName("dns_sync_apply_id");

                    // Property IdDNSZoneApplyOp maps to provider_op_id; deleting that zone
                    // operation sets it to NULL.
                    _ = b.Property<Guid?>("IdDNSZoneApplyOp")
                        .HasColumnType("uuid")
                        .HasColumnName("provider_op_id");

                    // jsonb rather than text: PostgreSQL rejects invalid JSON on write and stores
                    // the parsed form, so key order and spacing from the writer are not kept.
                    _ = b.Property<string>("PreImageDbValueJson")
                        .HasColumnType("jsonb")
                        .HasColumnName("pre_image_db_value");

                    _ = b.Property<string>("PreImageObservedValueJson")
                        .HasColumnType("jsonb")
                        .HasColumnName("pre_image_observed_value");

                    _ = b.Property<string>("ProviderOutcomeMessage")
                        .HasMaxLength(2048)
                        .HasColumnType("character varying(2048)")
                        .HasColumnName("provider_outcome_message");

                    _ = b.Property<string>("ProviderOutcomeState")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("character varying(24)")
                        .HasColumnName("provider_outcome_state");

                    _ = b.Property<string>("RrsetName")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("rrset_name");

                    _ = b.Property<string>("RrsetType")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("rrset_type");

                    // Required, up to 4096 characters, the same width as content on dns_record.
                    _ = b.Property<string>("ValueContent")
                        .IsRequired()
                        .HasMaxLength(4096)
                        .HasColumnType("character varying(4096)")
                        .HasColumnName("value_content");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("IdDNSProvider");

                    _ = b.HasIndex("IdDNSSyncApply");

                    _ = b.HasIndex("IdDNSZoneApplyOp");

                    _ = b.ToTable("dns_sync_apply_decision", (string)null);
                });

            // A DNS sync apply run for a domain: state, snapshot id, requester, requested and
            // applied decision counts, provider operation count, timing, failure reason and links
            // to tasks and a predecessor apply.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSSyncApplyEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    _ = b.Property<DateTime?>("ApplyCommittedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("apply_committed_at");

                    _ = b.Property<DateTime?>("ApplyStartedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("apply_started_at");

                    _ = b.Property<DateTime?>("CompletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("completed_at");

                    _ = b.Property<string>("CorrelationId")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("correlation_id");

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    // Both counts are required ints with no default; the schema does not relate
                    // applied to requested.
                    _ = b.Property<int>("DecisionCountApplied")
                        .HasColumnType("integer")
                        .HasColumnName("decision_count_applied");

                    _ = b.Property<int>("DecisionCountRequested")
                        .HasColumnType("integer")
                        .HasColumnName("decision_count_requested");

                    _ = b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    _ = b.Property<string>("FailureReason")
                        .HasMaxLength(2048)
                        .HasColumnType("character varying(2048)")
                        .HasColumnName("failure_reason");

                    _ = b.Property<Guid>("IdDNSDomain")
                        .HasColumnType("uuid")
                        .HasColumnName("dns_domain_id");

                    // Linked and tracking task ids are SetNull foreign keys, so deleting a task
                    // clears them and keeps the apply.
                    _ = b.Property<Guid?>("IdLinkedAlreLioTask")
                        .HasColumnType("uuid")
                        .HasColumnName("linked_alrelio_task_id");

                    // Property maps to predecessor_apply_id; no relationship is configured for it,
                    // so the database does not check it.
                    _ = b.Property<Guid?>("IdPredecessorDNSSyncApply")
                        .HasColumnType("uuid")
                        .HasColumnName("predecessor_apply_id");

                    _ = b.Property<Guid?>("IdTrackingAlreLioTask")
                        .HasColumnType("uuid")
                        .HasColumnName("tracking_alrelio_task_id");

                    _ = b.Property<int>("ProviderOpCount")
                        .HasColumnType("integer")
                        .HasColumnName("provider_op_count");

                    _ = b.Property<string>("RequestedByUserId")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("requested_by_user_id");

                    // Required, up to 128 characters.
                    _ = b.Property<string>("SnapshotId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("snapshot_id");

                    // Required, with the widest state column in the model at 48 characters.
                    _ = b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(48)
                        .HasColumnType("character varying(48)")
                        .HasColumnName("state");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("IdLinkedAlreLioTask");

                    _ = b.HasIndex("IdTrackingAlreLioTask");

                    // Composite index led by the domain column; it also serves lookups and cascade
                    // deletes on the domain foreign key, which is why no separate domain index is
                    // listed.
                    _ = b.HasIndex("IdDNSDomain", "CreatedAt");

                    _ = b.ToTable("dns_sync_apply", (string)null);
                });

            // Provider-side operations produced by a sync apply, each for one rrset and value,
            // with op type, state, attempt count, optional TTL and last error.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSZoneApplyOpEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    // Required int with no database default; the writer sets the starting count.
                    _ = b.Property<int>("AttemptCount")
                        .HasColumnType("integer")
                        .HasColumnName("attempt_count");

                    _ = b.Property<DateTime?>("CompletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("completed_at");

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    _ = b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    _ = b.Property<Guid>("IdDNSDomain")
                        .HasColumnType("uuid")
                        .HasColumnName("dns_domain_id");

                    _ = b.Property<Guid>("IdDNSProvider")
                        .HasColumnType("uuid")
                        .HasColumnName("dns_provider_id");

                    _ = b.Property<Guid>("IdDNSSyncApply")
                        .HasColumnType("uuid")
                        .HasColumnName("dns_sync_apply_id");

                    _ = b.Property<string>("LastError")
                        .HasMaxLength(2048)
                        .HasColumnType("character varying(2048)")
                        .HasColumnName("last_error");

                    _ = b.Property<string>("OpType")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("op_type");

                    _ = b.Property<string>("RrsetName")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("rrset_name");

                    _ = b.Property<string>("RrsetType")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("rrset_type");

                    // Required, up to 16 characters; it leads the composite index below.
                    _ = b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("state");

                    _ = b.Property<int?>("TtlSeconds")
                        .HasColumnType("integer")
                        .HasColumnName("ttl_seconds");

                    _ = b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at");

                    _ = b.Property<string>("ValueContent")
                        .IsRequired()
                        .HasMaxLength(4096)
                        .HasColumnType("character varying(4096)")
                        .HasColumnName("value_content");

                    _ = b.HasKey("Id");

                    // The provider column has its own index besides the (state, provider) index
                    // below, because that index is led by state and does not serve provider-only
                    // lookups.
                    _ = b.HasIndex("IdDNSProvider");

                    _ = b.HasIndex("IdDNSSyncApply");

                    // Led by state, so it serves queries that select operations in one state,
                    // optionally narrowed to one provider.
                    _ = b.HasIndex("State", "IdDNSProvider");

                    _ = b.ToTable("dns_zone_apply_op", (string)null);
                });

            // Encrypted secrets, holding ciphertext, nonce, tag and associated data as separate
            // required byte columns, plus an algorithm version, a unique key reference, a secret
            // type and a tenant id. Several tables point here; the CA and licensing links use
            // Restrict and the others use SetNull.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.EncryptedSecretEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    _ = b.Property<byte[]>("Aad")
                        .IsRequired()
                        .HasColumnType("bytea")
                        .HasColumnName("aad");

                    // byte maps to smallint because PostgreSQL has no one-byte integer type; only
                    // values 0 to 255 can be read back into the property.
                    _ = b.Property<byte>("AlgorithmVersion")
                        .HasColumnType("smallint")
                        .HasColumnName("algorithm_version");

                    _ = b.Property<byte[]>("Ciphertext")
                        .IsRequired()
                        .HasColumnType("bytea")
                        .HasColumnName("ciphertext");

                    // Required and unique across the whole table, as there is no soft-delete
                    // column.
                    _ = b.Property<string>("KeyReference")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("key_reference");

                    _ = b.Property<byte[]>("Nonce")
                        .IsRequired()
                        .HasColumnType("bytea")
                        .HasColumnName("nonce");

                    _ = b.Property<string>("SecretType")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("secret_type");

                    _ = b.Property<byte[]>("Tag")
                        .IsRequired()
                        .HasColumnType("bytea")
                        .HasColumnName("tag");

                    _ = b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("tenant_id");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("KeyReference")
                        .IsUnique();

                    _ = b.ToTable("encrypted_secret", (string)null);
                });

            // Audit rows with operation, requesting service, target, authorization result, tenant,
            // correlation id and timestamp. The table has no foreign keys, so rows stay when the
            // objects they mention are deleted.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.KmcAuditLogEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    _ = b.Property<string>("AuthorizationResult")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("authorization_result");

                    _ = b.Property<string>("CorrelationId")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("correlation_id");

                    _ = b.Property<string>("Operation")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("operation");

                    _ = b.Property<string>("RequestingService")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("requesting_service");

                    _ = b.Property<string>("TargetObject")
                        .IsRequired()
                        .HasMaxLength(1024)
                        .HasColumnType("character varying(1024)")
                        .HasColumnName("target_object");

                    _ = b.Property<string>("TenantId")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("tenant_id");

                    // DateTimeOffset stored in timestamp with time zone; it is the only audit time
                    // in the model typed as DateTimeOffset rather than DateTime.
                    _ = b.Property<DateTimeOffset>("TimestampUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("timestamp_utc");

                    _ = b.HasKey("Id");

                    // Index on the timestamp alone, for time-range reads.
                    _ = b.HasIndex("TimestampUtc");

                    _ = b.ToTable("kmc_audit_log", (string)null);
                });

            // Bindings of a subscription to a hub instance, each holding three required encrypted
            // secrets and a product slug. It is soft-deletable.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.LicensingHubBindingEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    _ = b.Property<DateTime>("BoundAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("bound_at");

                    _ = b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    _ = b.Property<string>("HubInstanceId")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("hub_instance_id");

                    // All three secret ids are required and use Restrict, so none of those
                    // encrypted_secret rows can be deleted while a binding row, live or
                    // soft-deleted, still points at it.
                    _ = b.Property<Guid>("IdHubCredentialSecret")
                        .HasColumnType("uuid")
                        .HasColumnName("id_hub_credential_secret");

                    _ = b.Property<Guid>("IdLicenseAssertionSecret")
                        .HasColumnType("uuid")
                        .HasColumnName("id_license_assertion_secret");

                    _ = b.Property<Guid>("IdLicenseAttachTokenSecret")
                        .HasColumnType("uuid")
                        .HasColumnName("id_license_attach_token_secret");

                    _ = b.Property<Guid>("IdSubscription")
                        .HasColumnType("uuid")
                        .HasColumnName("id_subscription");

                    _ = b.Property<string>("ProductSlug")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)")
                        .HasColumnName("product_slug");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("IdHubCredentialSecret");

                    _ = b.HasIndex("IdLicenseAssertionSecret");

                    _ = b.HasIndex("IdLicenseAttachTokenSecret");

                    // Unique among live rows: a subscription has at most one live binding, and
                    // soft-deleted bindings do not block a new one.
                    _ = b.HasIndex("IdSubscription")
                        .IsUnique()
                        .HasFilter("deleted_at IS NULL");

                    _ = b.ToTable("licensing_hub_binding", (string)null);
                });

            // Install record with a creation time and a product instance id.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.LicensingInstallEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    _ = b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    // Required Guid without ValueGeneratedOnAdd, so EF Core does not create it;
                    // the application must supply the value.
                    _ = b.Property<Guid>("ProductInstanceId")
                        .HasColumnType("uuid")
                        .HasColumnName("product_instance_id");

                    _ = b.HasKey("Id");

                    _ = b.ToTable("licensing_install", (string)null);
                });

            // Managed certificates per DNS domain: primary name, SAN JSON, key source, the new key
            // custody, and an optional CA profile.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.ManagedCertificateEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    _ = b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    _ = b.Property<Guid?>("IdCaProfile")
                        .HasColumnType("uuid")
                        .HasColumnName("id_ca_profile");

                    // Required, mapped to dns_domain_id; deleting the domain deletes its managed
                    // certificates.
                    _ = b.Property<Guid>("IdDNSDomain")
                        .HasColumnType("uuid")
                        .HasColumnName("dns_domain_id");

                    // The column added by Up. An insert with KeyCustody null is left to the
                    // database and stores 'tpm_preferred', while an explicit value such as
                    // 'either' is sent as given.
                    _ = b.Property<string>("KeyCustody")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasDefaultValue("tpm_preferred")
                        .HasColumnName("key_custody");

                    _ = b.Property<string>("KeySource")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)")
                        .HasColumnName("key_source");

                    _ = b.Property<string>("PrimaryDNSName")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("primary_dns_name");

                    _ = b.Property<string>("SubjectAlternativeNamesJson")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("subject_alternative_names_json");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("IdCaProfile");

                    // Unique among live rows per domain and primary name: a second live managed
                    // certificate for the same name in the same domain is rejected.
                    _ = b.HasIndex("IdDNSDomain", "PrimaryDNSName")
                        .IsUnique()
                        .HasFilter("deleted_at IS NULL");

                    _ = b.ToTable("managed_certificate", (string)null);
                });

            // Operator audit rows: operation type, target resource, outcome, requester, JSON
            // summaries, timing and an optional link to a DNS sync apply.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.OperatorAuditLogEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    // Required here, unlike completed_at on tasks and applies, which is nullable.
                    _ = b.Property<DateTime>("CompletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("completed_at");

                    _ = b.Property<string>("CorrelationId")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("correlation_id");

                    _ = b.Property<DateTime>("CreatedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    _ = b.Property<DateTime?>("DeletedAt")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("deleted_at");

                    _ = b.Property<string>("FailureReason")
                        .HasMaxLength(2048)
                        .HasColumnType("character varying(2048)")
                        .HasColumnName("failure_reason");

                    // Property IdDNSSyncApply maps to linked_apply_id. With SetNull, audit rows
                    // survive deletion of the apply and lose only the link.
                    _ = b.Property<Guid?>("IdDNSSyncApply")
                        .HasColumnType("uuid")
                        .HasColumnName("linked_apply_id");

                    _ = b.Property<string>("OperationType")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("operation_type");

                    _ = b.Property<string>("Outcome")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasColumnName("outcome");

                    // Both summaries are optional jsonb, so PostgreSQL validates any value
                    // written.
                    _ = b.Property<string>("RequestSummaryJson")
                        .HasColumnType("jsonb")
                        .HasColumnName("request_summary");

                    _ = b.Property<string>("RequestedByUserId")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)")
                        .HasColumnName("requested_by_user_id");

                    _ = b.Property<string>("ResponseSummaryJson")
                        .HasColumnType("jsonb")
                        .HasColumnName("response_summary");

                    _ = b.Property<string>("TargetResourceId")
                        .IsRequired()
                        .HasMaxLength(1024)
                        .HasColumnType("character varying(1024)")
                        .HasColumnName("target_resource_id");

                    _ = b.Property<string>("TargetResourceLabel")
                        .HasMaxLength(1024)
                        .HasColumnType("character varying(1024)")
                        .HasColumnName("target_resource_label");

                    _ = b.Property<string>("TargetResourceType")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("target_resource_type");

                    _ = b.HasKey("Id");

                    // Each of the indexes below ends in created_at, led by nothing, by operation
                    // type, by requester, or by target type and id. That lets time-ordered
                    // listings filtered on those columns use an index.
                    _ = b.HasIndex("CreatedAt");

                    _ = b.HasIndex("IdDNSSyncApply");

                    _ = b.HasIndex("OperationType", "CreatedAt");

                    _ = b.HasIndex("RequestedByUserId", "CreatedAt");

                    _ = b.HasIndex("TargetResourceType", "TargetResourceId", "CreatedAt");

                    _ = b.ToTable("operator_audit_log", (string)null);
                });

            // Platform certificate authorities, shaped like the agent identity authorities but
            // without a parent authority link; the key secret link uses Restrict.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.PlatformCertificateAuthorityEntity", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    _ = b.Property<byte[]>("CertificateDer")
                        .IsRequired()
                        .HasColumnType("bytea")
                        .HasColumnName("certificate_der");

                    _ = b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at");

                    _ = b.Property<string>("DistinguishedName")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)")
                        .HasColumnName("distinguished_name");

                    _ = b.Property<Guid>("IdCaKeySecret")
                        .HasColumnType("uuid")
                        .HasColumnName("id_ca_key_secret");

                    _ = b.Property<DateTime>("NotAfterUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("not_after");

                    _ = b.Property<DateTime>("NotBeforeUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("not_before");

                    _ = b.Property<string>("ThumbprintSha256")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)")
                        .HasColumnName("thumbprint_sha256");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("IdCaKeySecret");

                    _ = b.ToTable("platform_certificate_authority", (string)null);
                });

            // Relationships start here. Entity with the same type name returns the builder for the
            // type already declared above, so these calls add foreign keys to it rather than
            // defining a new entity.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentCredentialEntity", b =>
                {
                    // Cascade: deleting an agent deletes its credentials. The "Credentials"
                    // collection named here is declared on the agent near the end.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.AgentEntity", "Agent")
                        .WithMany("Credentials")
                        .HasForeignKey("IdAgent")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("Agent");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentEnrollmentTokenEntity", b =>
                {
                    // Enrollment tokens are deleted with their agent through the
                    // "EnrollmentTokens" collection.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.AgentEntity", "Agent")
                        .WithMany("EnrollmentTokens")
                        .HasForeignKey("IdAgent")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("Agent");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentGroupAgentEntity", b =>
                {
                    // WithMany without a name: the agent has no collection of memberships, but
                    // deleting it still cascades to its membership rows.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.AgentEntity", "Agent")
                        .WithMany()
                        .HasForeignKey("IdAgent")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Deleting a group deletes its memberships; the group's "Members" collection
                    // is the inverse.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.AgentGroupEntity", "AgentGroup")
                        .WithMany("Members")
                        .HasForeignKey("IdAgentGroup")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("Agent");

                    _ = b.Navigation("AgentGroup");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentGroupConditionEntity", b =>
                {
                    // Conditions are deleted with their group.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.AgentGroupEntity", "AgentGroup")
                        .WithMany("Conditions")
                        .HasForeignKey("IdAgentGroup")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("AgentGroup");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentIdentityCertificateAuthorityEntity", b =>
                {
                    // Restrict means ON DELETE RESTRICT: the database rejects deleting an
                    // encrypted secret while an agent identity authority references it.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.EncryptedSecretEntity", "CaKeySecret")
                        .WithMany()
                        .HasForeignKey("IdCaKeySecret")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // Also Restrict, so a platform authority cannot be deleted while an agent
                    // identity authority points at it.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.PlatformCertificateAuthorityEntity", "PlatformCa")
                        .WithMany()
                        .HasForeignKey("IdPlatformCa")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    _ = b.Navigation("CaKeySecret");

                    _ = b.Navigation("PlatformCa");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentObservationEntity", b =>
                {
                    // Deleting an agent deletes its observation row.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.AgentEntity", "Agent")
                        .WithMany()
                        .HasForeignKey("IdAgent")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("Agent");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CaProfileBackendEntity", b =>
                {
                    // Backends are deleted with their CA profile and are reachable through its
                    // "Backends" collection.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.CaProfileEntity", "CaProfile")
                        .WithMany("Backends")
                        .HasForeignKey("IdCaProfile")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // No IsRequired, so the foreign key is optional; deleting the secret sets
                    // id_credential_secret to NULL.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.EncryptedSecretEntity", "CredentialSecret")
                        .WithMany()
                        .HasForeignKey("IdCredentialSecret")
                        .OnDelete(DeleteBehavior.SetNull);

                    _ = b.Navigation("CaProfile");

                    _ = b.Navigation("CredentialSecret");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CertificateCaStateEntity", b =>
                {
                    // The CA state row is deleted with its certificate.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.CertificateEntity", "Certificate")
                        .WithMany()
                        .HasForeignKey("IdCertificate")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("Certificate");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CertificateEntity", b =>
                {
                    // Deleting an agent deletes its certificates directly, and also through its
                    // certificate requests, since each certificate cascades from its request as
                    // well. PostgreSQL accepts both cascade paths.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.AgentEntity", "Agent")
                        .WithMany()
                        .HasForeignKey("IdAgent")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // One-to-one, so the foreign key's owner must be named; here it is the
                    // certificate table. Deleting a request deletes its certificate, which deletes
                    // that certificate's CA state row in turn.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.CertificateRequestEntity", "CertificateRequest")
                        .WithOne()
                        .HasForeignKey("AlreLio.Shared.Persistence.Catalogue.CertificateEntity", "IdCertificateRequest")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Deleting a managed certificate keeps the issued certificates and clears
                    // their id_managed_certificate.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.ManagedCertificateEntity", "ManagedCertificate")
                        .WithMany()
                        .HasForeignKey("IdManagedCertificate")
                        .OnDelete(DeleteBehavior.SetNull);

                    // Self-reference with SetNull. If certificate B has A as predecessor and A is
                    // deleted, B stays and its id_predecessor_certificate becomes NULL.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.CertificateEntity", "PredecessorCertificate")
                        .WithMany()
                        .HasForeignKey("IdPredecessorCertificate")
                        .OnDelete(DeleteBehavior.SetNull);

                    // The successor link works the same way: deleting the successor clears
                    // id_successor_certificate on the certificate that pointed to it.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.CertificateEntity", "SuccessorCertificate")
                        .WithMany()
                        .HasForeignKey("IdSuccessorCertificate")
                        .OnDelete(DeleteBehavior.SetNull);

                    _ = b.Navigation("Agent");

                    _ = b.Navigation("CertificateRequest");

                    _ = b.Navigation("ManagedCertificate");

                    _ = b.Navigation("PredecessorCertificate");

                    _ = b.Navigation("SuccessorCertificate");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CertificatePolicyEntity", b =>
                {
                    // Both policy links are optional and SetNull, so removing a CA profile or DNS
                    // domain leaves the policy in place with that reference cleared.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.CaProfileEntity", "CaProfile")
                        .WithMany()
                        .HasForeignKey("IdCaProfile")
                        .OnDelete(DeleteBehavior.SetNull);

                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSDomainEntity", "DNSDomain")
                        .WithMany()
                        .HasForeignKey("IdDNSDomain")
                        .OnDelete(DeleteBehavior.SetNull);

                    _ = b.Navigation("CaProfile");

                    _ = b.Navigation("DNSDomain");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CertificatePolicyGrantEntity", b =>
                {
                    // A grant is deleted when either its group or its policy is deleted.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.AgentGroupEntity", "AgentGroup")
                        .WithMany("PolicyGrants")
                        .HasForeignKey("IdAgentGroup")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.CertificatePolicyEntity", "CertificatePolicy")
                        .WithMany("Grants")
                        .HasForeignKey("IdCertificatePolicy")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("AgentGroup");

                    _ = b.Navigation("CertificatePolicy");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CertificateRequestEntity", b =>
                {
                    // Requests are deleted with their agent.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.AgentEntity", "Agent")
                        .WithMany()
                        .HasForeignKey("IdAgent")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // A null navigation name configures the foreign key with no navigation
                    // property on either side. Deleting the CA profile clears id_ca_profile on its
                    // requests.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.CaProfileEntity", null)
                        .WithMany()
                        .HasForeignKey("IdCaProfile")
                        .OnDelete(DeleteBehavior.SetNull);

                    // Same pattern for the backend used: deleting a backend clears
                    // id_ca_profile_backend_used.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.CaProfileBackendEntity", null)
                        .WithMany()
                        .HasForeignKey("IdCaProfileBackendUsed")
                        .OnDelete(DeleteBehavior.SetNull);

                    // Deleting the CSR secret clears id_csr_secret and keeps the request.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.EncryptedSecretEntity", "CsrSecret")
                        .WithMany()
                        .HasForeignKey("IdCsrSecret")
                        .OnDelete(DeleteBehavior.SetNull);

                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.ManagedCertificateEntity", "ManagedCertificate")
                        .WithMany()
                        .HasForeignKey("IdManagedCertificate")
                        .OnDelete(DeleteBehavior.SetNull);

                    // Deleting the processing task clears id_processing_alrelio_task.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.AlreLioTaskEntity", "ProcessingAlreLioTask")
                        .WithMany()
                        .HasForeignKey("IdProcessingAlreLioTask")
                        .OnDelete(DeleteBehavior.SetNull);

                    _ = b.Navigation("Agent");

                    _ = b.Navigation("CsrSecret");

                    _ = b.Navigation("ManagedCertificate");

                    _ = b.Navigation("ProcessingAlreLioTask");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AlreLioTaskLogEntryEntity", b =>
                {
                    // Log entries are deleted with their task; the task has no collection for
                    // them.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.AlreLioTaskEntity", "AlreLioTask")
                        .WithMany()
                        .HasForeignKey("IdAlreLioTask")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("AlreLioTask");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSDomainProviderLinkEntity", b =>
                {
                    // A domain-provider link is deleted when either the domain or the provider is
                    // deleted.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSDomainEntity", "DNSDomain")
                        .WithMany("ProviderLinks")
                        .HasForeignKey("IdDNSDomain")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSProviderEntity", "DNSProvider")
                        .WithMany("DomainLinks")
                        .HasForeignKey("IdDNSProvider")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("DNSDomain");

                    _ = b.Navigation("DNSProvider");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSProviderEntity", b =>
                {
                    // Deleting the credential secret clears credential_secret_id on the provider.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.EncryptedSecretEntity", "CredentialSecret")
                        .WithMany()
                        .HasForeignKey("IdEncryptedSecret")
                        .OnDelete(DeleteBehavior.SetNull);

                    _ = b.Navigation("CredentialSecret");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSRecordEntity", b =>
                {
                    // Records are deleted with their domain; the source provider link below is
                    // only cleared when its provider is deleted.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSDomainEntity", "DNSDomain")
                        .WithMany("Records")
                        .HasForeignKey("IdDNSDomain")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSProviderEntity", "SourceProvider")
                        .WithMany("SourcedRecords")
                        .HasForeignKey("IdDNSProvider")
                        .OnDelete(DeleteBehavior.SetNull);

                    _ = b.Navigation("DNSDomain");

                    _ = b.Navigation("SourceProvider");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSSyncApplyDecisionEntity", b =>
                {
                    // Decisions are deleted when their provider or their apply is deleted.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSProviderEntity", "DNSProvider")
                        .WithMany()
                        .HasForeignKey("IdDNSProvider")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSSyncApplyEntity", "DNSSyncApply")
                        .WithMany("Decisions")
                        .HasForeignKey("IdDNSSyncApply")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Deleting a zone operation clears provider_op_id on the decisions that point
                    // at it.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSZoneApplyOpEntity", "ProviderOp")
                        .WithMany()
                        .HasForeignKey("IdDNSZoneApplyOp")
                        .OnDelete(DeleteBehavior.SetNull);

                    _ = b.Navigation("DNSProvider");

                    _ = b.Navigation("DNSSyncApply");

                    _ = b.Navigation("ProviderOp");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSSyncApplyEntity", b =>
                {
                    // Applies are deleted with their domain, which in turn deletes their decisions
                    // and zone operations; the two task links are only cleared.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSDomainEntity", "DNSDomain")
                        .WithMany("SyncApplies")
                        .HasForeignKey("IdDNSDomain")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.AlreLioTaskEntity", "LinkedAlreLioTask")
                        .WithMany()
                        .HasForeignKey("IdLinkedAlreLioTask")
                        .OnDelete(DeleteBehavior.SetNull);

                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.AlreLioTaskEntity", "TrackingAlreLioTask")
                        .WithMany()
                        .HasForeignKey("IdTrackingAlreLioTask")
                        .OnDelete(DeleteBehavior.SetNull);

                    _ = b.Navigation("DNSDomain");

                    _ = b.Navigation("LinkedAlreLioTask");

                    _ = b.Navigation("TrackingAlreLioTask");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSZoneApplyOpEntity", b =>
                {
                    // Zone operations are deleted with either their provider or their apply.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSProviderEntity", "DNSProvider")
                        .WithMany()
                        .HasForeignKey("IdDNSProvider")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSSyncApplyEntity", "DNSSyncApply")
                        .WithMany("ZoneApplyOps")
                        .HasForeignKey("IdDNSSyncApply")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("DNSProvider");

                    _ = b.Navigation("DNSSyncApply");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.LicensingHubBindingEntity", b =>
                {
                    // All three licensing secrets use Restrict, so each referenced
                    // encrypted_secret row must outlive its bindings.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.EncryptedSecretEntity", "HubCredentialSecret")
                        .WithMany()
                        .HasForeignKey("IdHubCredentialSecret")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.EncryptedSecretEntity", "LicenseAssertionSecret")
                        .WithMany()
                        .HasForeignKey("IdLicenseAssertionSecret")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.EncryptedSecretEntity", "LicenseAttachTokenSecret")
                        .WithMany()
                        .HasForeignKey("IdLicenseAttachTokenSecret")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    _ = b.Navigation("HubCredentialSecret");

                    _ = b.Navigation("LicenseAssertionSecret");

                    _ = b.Navigation("LicenseAttachTokenSecret");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.ManagedCertificateEntity", b =>
                {
                    // CA profile link is optional and cleared on delete; the DNS domain link below
                    // is required and cascades.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.CaProfileEntity", "CaProfile")
                        .WithMany()
                        .HasForeignKey("IdCaProfile")
                        .OnDelete(DeleteBehavior.SetNull);

                    // The domain's collection for this relationship is named "Certificates" but
                    // holds managed certificates, not rows of the certificate table.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSDomainEntity", "DNSDomain")
                        .WithMany("Certificates")
                        .HasForeignKey("IdDNSDomain")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("CaProfile");

                    _ = b.Navigation("DNSDomain");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.OperatorAuditLogEntity", b =>
                {
                    // Audit rows are kept when their sync apply is deleted; only linked_apply_id
                    // is cleared.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.DNSSyncApplyEntity", "DNSSyncApply")
                        .WithMany()
                        .HasForeignKey("IdDNSSyncApply")
                        .OnDelete(DeleteBehavior.SetNull);

                    _ = b.Navigation("DNSSyncApply");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.PlatformCertificateAuthorityEntity", b =>
                {
                    // Restrict, as for agent identity authorities: the key secret cannot be
                    // deleted while a platform authority uses it.
                    _ = b.HasOne("AlreLio.Shared.Persistence.Catalogue.EncryptedSecretEntity", "CaKeySecret")
                        .WithMany()
                        .HasForeignKey("IdCaKeySecret")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    _ = b.Navigation("CaKeySecret");
                });

            // From here each principal type lists the collection navigations that are the inverses
            // of the WithMany names used above; the names must match those strings exactly.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentEntity", b =>
                {
                    _ = b.Navigation("Credentials");

                    _ = b.Navigation("EnrollmentTokens");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.AgentGroupEntity", b =>
                {
                    // Each of these three names matches a WithMany call above: Conditions, Members
                    // and PolicyGrants.
                    _ = b.Navigation("Conditions");

                    _ = b.Navigation("Members");

                    _ = b.Navigation("PolicyGrants");
                });

            // Backends matches WithMany("Backends") on the backend relationship.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CaProfileEntity", b =>
                {
                    _ = b.Navigation("Backends");
                });

            // Grants matches WithMany("Grants") on the grant relationship.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.CertificatePolicyEntity", b =>
                {
                    _ = b.Navigation("Grants");
                });

            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSDomainEntity", b =>
                {
                    // Certificates refers to managed certificates, as configured above;
                    // ProviderLinks, Records and SyncApplies match their WithMany names.
                    _ = b.Navigation("Certificates");

                    _ = b.Navigation("ProviderLinks");

                    _ = b.Navigation("Records");

                    _ = b.Navigation("SyncApplies");
                });

            // DomainLinks and SourcedRecords are the inverses of the link and record relationships
            // configured above.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSProviderEntity", b =>
                {
                    _ = b.Navigation("DomainLinks");

                    _ = b.Navigation("SourcedRecords");
                });

            // Decisions and ZoneApplyOps match the two WithMany names on the apply's child tables.
            modelBuilder.Entity("AlreLio.Shared.Persistence.Catalogue.DNSSyncApplyEntity", b =>
                {
                    _ = b.Navigation("Decisions");

                    _ = b.Navigation("ZoneApplyOps");
                });
        }
    }
}
