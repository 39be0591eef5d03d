/*
 * Builds the whole PostgreSQL schema in one EF Core migration. It covers agents and their
 * credentials, CA profiles and backends, certificate policies, requests and issued certificates,
 * DNS domains, providers, records and sync-apply bookkeeping, encrypted secrets, tasks, audit logs
 * and licensing rows. Up first creates the tables that reference nothing. It then creates each
 * dependent table after every other table its foreign keys point to, and it adds the indexes once
 * all tables exist. Down drops each table after every table whose foreign keys reference it. The
 * cascade, set-null and restrict rules declared here decide what deleting a parent row does to the
 * rows pointing at it.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace AlreLio.Data.Migrations;

/// <inheritdoc />
public partial class InitialCatalogue : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The tables in this first group have no foreign keys, so they can precede every dependent
        // table. agent rows are soft-deleted through deleted_at. The unique name index created
        // later counts only rows where deleted_at is null. last_seen_ip allows 45 characters,
        // which fits the longest textual IPv6 form, including one with an embedded IPv4 tail.
        // status is a free string of up to 16 characters, with no check constraint.
        migrationBuilder.CreateTable(
            name: "agent",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                description = table.Column<string>(type: "character varying(1024)", maxLength: 1024, nullable: true),
                last_seen_at_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                last_seen_ip = table.Column<string>(type: "character varying(45)", maxLength: 45, nullable: true),
                name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                setup_failed_at_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false)
            },
            constraints: table =>
            {
                // A hard delete of an agent cascades to its credentials, enrollment tokens, policy
                // grants, certificate requests and certificates, and through the certificates on
                // to their CA state rows. Setting deleted_at is only an update, so it touches none
                // of those rows.
                table.PrimaryKey("PK_agent", x => x.id);
            });

        // A CA profile holds just a name and a soft-delete stamp. Its backends live in
        // ca_profile_backend and are deleted with it. Policies, managed certificates and requests
        // point at it through set-null links, so removing a profile clears their id_ca_profile
        // instead of deleting them.
        migrationBuilder.CreateTable(
            name: "ca_profile",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ca_profile", x => x.id);
            });

        // dns_domain has no deleted_at column, so its unique dns_name index covers every row, and
        // a name is blocked until the row is physically deleted. desired_state_revision is a
        // required 64-bit value with no database default. An insert through EF writes whatever the
        // entity property holds, which is 0 unless it is set.
        migrationBuilder.CreateTable(
            name: "dns_domain",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                dns_name = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                desired_state_revision = table.Column<long>(type: "bigint", nullable: false),
                email = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: true)
            },
            constraints: table =>
            {
                // Deleting a domain cascades to its managed certificates, sync applies (and from
                // them to their zone ops and decisions), provider links and records. It also sets
                // id_dns_domain to null on certificate policies, which keep existing.
                table.PrimaryKey("PK_dns_domain", x => x.id);
            });

        // Each secret is kept as separate aad, nonce, ciphertext and tag byte columns plus
        // algorithm_version. These are the parts an authenticated-encryption scheme keeps apart,
        // and all four byte columns are required. algorithm_version is a C# byte stored as
        // smallint, because PostgreSQL has no one-byte integer type. key_reference gets a unique
        // index below, so two secrets cannot share one reference string.
        migrationBuilder.CreateTable(
            name: "encrypted_secret",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                aad = table.Column<byte[]>(type: "bytea", nullable: false),
                algorithm_version = table.Column<byte>(type: "smallint", nullable: false),
                ciphertext = table.Column<byte[]>(type: "bytea", nullable: false),
                key_reference = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                nonce = table.Column<byte[]>(type: "bytea", nullable: false),
                secret_type = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                tag = table.Column<byte[]>(type: "bytea", nullable: false),
                tenant_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false)
            },
            constraints: table =>
            {
                // Five tables reference secrets, with different delete rules. Links from
                // ca_profile_backend, dns_provider and certificate_request are set to null. Links
                // from licensing_hub_binding and platform_certificate_authority restrict, so a
                // secret used by either cannot be deleted until the row that uses it is removed
                // first.
                table.PrimaryKey("PK_encrypted_secret", x => x.id);
            });

        // kmc_audit_log is the one table here whose timestamp is a DateTimeOffset. It still maps
        // to timestamp with time zone, like every DateTime column. It has no deleted_at and no
        // foreign keys, and only timestamp_utc is indexed, so reads by time range are the indexed
        // path.
        migrationBuilder.CreateTable(
            name: "kmc_audit_log",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                authorization_result = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                correlation_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                operation = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                requesting_service = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                target_object = table.Column<string>(type: "character varying(1024)", maxLength: 1024, nullable: false),
                tenant_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                timestamp_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                // target_object, requesting_service and tenant_id are plain strings rather than
                // foreign keys. As a result, deleting whatever they name never cascades into or
                // blocks this log.
                table.PrimaryKey("PK_kmc_audit_log", x => x.id);
            });

        // licensing_install holds created_at and a required product_instance_id, with no unique
        // index on either. The schema itself therefore allows several install rows, including rows
        // with the same product_instance_id.
        migrationBuilder.CreateTable(
            name: "licensing_install",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                product_instance_id = table.Column<Guid>(type: "uuid", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_licensing_install", x => x.id);
            });

        // task carries its input as payload_json in unbounded text, plus an optional
        // previous_state_json. task_type is capped at 64 characters and status at 16. started_at
        // and completed_at are nullable, so a freshly created task has only created_at set.
        // error_message is capped at 4096 characters.
        migrationBuilder.CreateTable(
            name: "task",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                completed_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                correlation_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                error_message = table.Column<string>(type: "character varying(4096)", maxLength: 4096, nullable: true),
                payload_json = table.Column<string>(type: "text", nullable: false),
                previous_state_json = table.Column<string>(type: "text", nullable: true),
                requested_by = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                started_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                task_type = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false)
            },
            constraints: table =>
            {
                // Deleting a task cascades to its log entries. It only clears the task columns in
                // dns_sync_apply and certificate_request, so those records survive with null task
                // ids.
                table.PrimaryKey("PK_task", x => x.id);
            });

        // thumbprint_sha256 is 64 characters, the length of a SHA-256 digest written as hex. A
        // credential has both revoked_at and deleted_at. The thumbprint index below includes only
        // rows where both are null, so a lookup through that index reaches unrevoked, undeleted
        // credentials. That index is not unique.
        migrationBuilder.CreateTable(
            name: "agent_credential",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                id_agent = table.Column<Guid>(type: "uuid", nullable: false),
                deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                issued_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                not_after = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                revoked_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                thumbprint_sha256 = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_agent_credential", x => x.id);
                // Credentials have no meaning without their agent, so a hard delete of the agent
                // removes them in the same statement.
                table.ForeignKey(
                    name: "FK_agent_credential_agent_id_agent",
                    column: x => x.id_agent,
                    principalTable: "agent",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
            });

        // The enrollment token keeps only token_hash (up to 128 characters), with expires_at
        // required and consumed_at null until the token is consumed. Several tokens per agent are
        // allowed, since the agent index below is not unique.
        migrationBuilder.CreateTable(
            name: "agent_enrollment_token",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                id_agent = table.Column<Guid>(type: "uuid", nullable: false),
                consumed_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                expires_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                token_hash = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_agent_enrollment_token", x => x.id);
                table.ForeignKey(
                    name: "FK_agent_enrollment_token_agent_id_agent",
                    column: x => x.id_agent,
                    principalTable: "agent",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
            });

        // A policy can name an optional CA profile and an optional domain. It matches names
        // through dns_name_pattern or primary_dns_name_exact, both nullable. allowed_actions is a
        // plain integer with no check constraint. When an insert omits key_algorithm, the database
        // fills in 'either'. The subject_* limits match the X.509 name attribute upper bounds: 64
        // for common name, organization and unit, 128 for locality and state, and a two-letter
        // country code.
        migrationBuilder.CreateTable(
            name: "certificate_policy",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                id_ca_profile = table.Column<Guid>(type: "uuid", nullable: true),
                id_dns_domain = table.Column<Guid>(type: "uuid", nullable: true),
                allowed_actions = table.Column<int>(type: "integer", nullable: false),
                dns_name_pattern = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: true),
                deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                description = table.Column<string>(type: "character varying(1024)", maxLength: 1024, nullable: true),
                enabled = table.Column<bool>(type: "boolean", nullable: false),
                environment_tag = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                key_algorithm = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false, defaultValue: "either"),
                key_source = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                primary_dns_name_exact = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: true),
                priority = table.Column<int>(type: "integer", nullable: false),
                subject_common_name = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                subject_country = table.Column<string>(type: "character varying(2)", maxLength: 2, nullable: true),
                subject_locality = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                subject_organization = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                subject_organizational_unit = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                subject_state = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                wildcard_allowed = table.Column<bool>(type: "boolean", nullable: false)
            },
            constraints: table =>
            {
                // priority and enabled are required, but nothing in the schema makes priority
                // unique. Two live policies may therefore share a priority value.
                table.PrimaryKey("PK_certificate_policy", x => x.id);
                // Deleting the CA profile keeps the policy but leaves id_ca_profile null. Code
                // reading a policy must therefore handle a missing profile even if one was set
                // when the policy was created.
                table.ForeignKey(
                    name: "FK_certificate_policy_ca_profile_id_ca_profile",
                    column: x => x.id_ca_profile,
                    principalTable: "ca_profile",
                    principalColumn: "id",
                    onDelete: ReferentialAction.SetNull);
                // Deleting a domain likewise turns a domain-scoped policy into one with
                // id_dns_domain null. The enabled flag is left as it was, so the policy stays
                // enabled if it was enabled before.
                table.ForeignKey(
                    name: "FK_certificate_policy_dns_domain_id_dns_domain",
                    column: x => x.id_dns_domain,
                    principalTable: "dns_domain",
                    principalColumn: "id",
                    onDelete: ReferentialAction.SetNull);
            });

        // Here the domain column is dns_domain_id rather than id_dns_domain as in
        // certificate_policy, and it is required. subject_alternative_names_json is required text,
        // so an empty name list must be stored as JSON text rather than as null.
        migrationBuilder.CreateTable(
            name: "managed_certificate",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                id_ca_profile = table.Column<Guid>(type: "uuid", nullable: true),
                dns_domain_id = table.Column<Guid>(type: "uuid", nullable: false),
                deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                key_source = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                primary_dns_name = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                subject_alternative_names_json = table.Column<string>(type: "text", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_managed_certificate", x => x.id);
                // The profile link is optional and is cleared when the profile is deleted, leaving
                // the managed certificate without a profile.
                table.ForeignKey(
                    name: "FK_managed_certificate_ca_profile_id_ca_profile",
                    column: x => x.id_ca_profile,
                    principalTable: "ca_profile",
                    principalColumn: "id",
                    onDelete: ReferentialAction.SetNull);
                // The domain link cascades, so a managed certificate is deleted with its domain.
                // That delete in turn sets id_managed_certificate to null on the related requests
                // and certificates.
                table.ForeignKey(
                    name: "FK_managed_certificate_dns_domain_dns_domain_id",
                    column: x => x.dns_domain_id,
                    principalTable: "dns_domain",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Each backend belongs to exactly one profile and carries an integer priority and a
        // system_ca_kind string. The id_ca_profile index is not unique, and no index covers
        // (profile, priority). A profile can therefore have many backends, including several with
        // equal priority.
        migrationBuilder.CreateTable(
            name: "ca_profile_backend",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                id_ca_profile = table.Column<Guid>(type: "uuid", nullable: false),
                id_credential_secret = table.Column<Guid>(type: "uuid", nullable: true),
                deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                priority = table.Column<int>(type: "integer", nullable: false),
                system_ca_kind = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ca_profile_backend", x => x.id);
                // Deleting a profile cascades to its backends. Through them,
                // id_ca_profile_backend_used is set to null on requests that went through those
                // backends.
                table.ForeignKey(
                    name: "FK_ca_profile_backend_ca_profile_id_ca_profile",
                    column: x => x.id_ca_profile,
                    principalTable: "ca_profile",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
                // The credential secret is optional. If the secret row is deleted, the backend
                // stays and its id_credential_secret becomes null.
                table.ForeignKey(
                    name: "FK_ca_profile_backend_encrypted_secret_id_credential_secret",
                    column: x => x.id_credential_secret,
                    principalTable: "encrypted_secret",
                    principalColumn: "id",
                    onDelete: ReferentialAction.SetNull);
            });

        // A provider row holds connection settings: provider_type, server_address, an optional
        // rndc_port, and an optional TSIG key name and algorithm. credential_secret_id optionally
        // links an encrypted_secret row. Unlike agent and ca_profile, name is nullable and has no
        // unique index. external_sync_status is required, while both sync timestamps start out
        // null.
        migrationBuilder.CreateTable(
            name: "dns_provider",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                credential_secret_id = table.Column<Guid>(type: "uuid", nullable: true),
                capability_kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                external_sync_status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                last_sync_attempt_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                last_synced_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                provider_type = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                rndc_port = table.Column<int>(type: "integer", nullable: true),
                server_address = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: true),
                tsig_algorithm = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                tsig_key_name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_dns_provider", x => x.id);
                // Deleting the secret keeps the provider and sets credential_secret_id to null.
                table.ForeignKey(
                    name: "FK_dns_provider_encrypted_secret_credential_secret_id",
                    column: x => x.credential_secret_id,
                    principalTable: "encrypted_secret",
                    principalColumn: "id",
                    onDelete: ReferentialAction.SetNull);
            });

        // A binding requires three secrets and stores hub_instance_id, product_slug and
        // id_subscription. id_subscription is a plain uuid with no foreign key. The filtered
        // unique index below allows one live binding per subscription, so a soft-deleted binding
        // does not block a new one.
        migrationBuilder.CreateTable(
            name: "licensing_hub_binding",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                id_hub_credential_secret = table.Column<Guid>(type: "uuid", nullable: false),
                id_license_assertion_secret = table.Column<Guid>(type: "uuid", nullable: false),
                id_license_attach_token_secret = table.Column<Guid>(type: "uuid", nullable: false),
                bound_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                hub_instance_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                id_subscription = table.Column<Guid>(type: "uuid", nullable: false),
                product_slug = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_licensing_hub_binding", x => x.id);
                // All three secret links restrict, so a secret used by a binding cannot be
                // deleted, even once the binding is soft-deleted; the binding row must be removed
                // first. These constraint names end in ~ because they are cut to PostgreSQL's
                // 63-character identifier limit.
                table.ForeignKey(
                    name: "FK_licensing_hub_binding_encrypted_secret_id_hub_credential_se~",
                    column: x => x.id_hub_credential_secret,
                    principalTable: "encrypted_secret",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_licensing_hub_binding_encrypted_secret_id_license_assertion~",
                    column: x => x.id_license_assertion_secret,
                    principalTable: "encrypted_secret",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_licensing_hub_binding_encrypted_secret_id_license_attach_to~",
                    column: x => x.id_license_attach_token_secret,
                    principalTable: "encrypted_secret",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Stores the CA certificate as DER bytes, together with its distinguished name,
        // not_before/not_after window and 64-character hex SHA-256 thumbprint, and points at its
        // key through id_ca_key_secret. There is no deleted_at column and no uniqueness on
        // thumbprint or name, so several CA rows can coexist.
        migrationBuilder.CreateTable(
            name: "platform_certificate_authority",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                id_ca_key_secret = table.Column<Guid>(type: "uuid", nullable: false),
                certificate_der = table.Column<byte[]>(type: "bytea", nullable: false),
                created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                distinguished_name = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                not_after = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                not_before = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                thumbprint_sha256 = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_platform_certificate_authority", x => x.id);
                // With restrict, the key secret cannot be deleted while any CA row still points at
                // it.
                table.ForeignKey(
                    name: "FK_platform_certificate_authority_encrypted_secret_id_ca_key_s~",
                    column: x => x.id_ca_key_secret,
                    principalTable: "encrypted_secret",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Restrict);
            });

        // The entries for one task are ordered by sequence. The unique (id_alrelio_task, sequence)
        // index rejects a repeated number: a second entry with sequence 3 for the same task fails
        // on insert. text is capped at 8192 characters and kind at 16.
        migrationBuilder.CreateTable(
            name: "alrelio_task_log_entry",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                id_alrelio_task = table.Column<Guid>(type: "uuid", nullable: false),
                created_at_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                sequence = table.Column<int>(type: "integer", nullable: false),
                text = table.Column<string>(type: "character varying(8192)", maxLength: 8192, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_alrelio_task_log_entry", x => x.id);
                // Entries point at task.id and are removed together with their task.
                table.ForeignKey(
                    name: "FK_alrelio_task_log_entry_task_id_alrelio_task",
                    column: x => x.id_alrelio_task,
                    principalTable: "task",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Each apply belongs to one domain and can reference two different tasks through
        // linked_alrelio_task_id and tracking_alrelio_task_id. predecessor_apply_id is a plain
        // uuid with no foreign key, so the database does not check that it names an existing
        // apply. The three counters are required integers without database defaults. state allows
        // 48 characters.
        migrationBuilder.CreateTable(
            name: "dns_sync_apply",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                dns_domain_id = table.Column<Guid>(type: "uuid", nullable: false),
                linked_alrelio_task_id = table.Column<Guid>(type: "uuid", nullable: true),
                tracking_alrelio_task_id = table.Column<Guid>(type: "uuid", nullable: true),
                apply_committed_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                apply_started_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                completed_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                correlation_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                decision_count_applied = table.Column<int>(type: "integer", nullable: false),
                decision_count_requested = table.Column<int>(type: "integer", nullable: false),
                deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                failure_reason = table.Column<string>(type: "character varying(2048)", maxLength: 2048, nullable: true),
                predecessor_apply_id = table.Column<Guid>(type: "uuid", nullable: true),
                provider_op_count = table.Column<int>(type: "integer", nullable: false),
                requested_by_user_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                snapshot_id = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                state = table.Column<string>(type: "character varying(48)", maxLength: 48, nullable: false)
            },
            constraints: table =>
            {
                // apply_started_at, apply_committed_at and completed_at are nullable, while
                // created_at is required. A new apply row can therefore exist before any of those
                // stages are recorded.
                table.PrimaryKey("PK_dns_sync_apply", x => x.id);
                // The domain link cascades. Deleting the domain removes the apply, and through it
                // the apply's zone ops and decisions, while operator audit rows linked to it
                // survive with linked_apply_id null.
                table.ForeignKey(
                    name: "FK_dns_sync_apply_dns_domain_dns_domain_id",
                    column: x => x.dns_domain_id,
                    principalTable: "dns_domain",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
                // Both task columns point at the same task table, so each needs its own named
                // constraint. Set-null keeps the apply when either task is deleted.
                table.ForeignKey(
                    name: "FK_dns_sync_apply_task_linked_alrelio_task_id",
                    column: x => x.linked_alrelio_task_id,
                    principalTable: "task",
                    principalColumn: "id",
                    onDelete: ReferentialAction.SetNull);
                table.ForeignKey(
                    name: "FK_dns_sync_apply_task_tracking_alrelio_task_id",
                    column: x => x.tracking_alrelio_task_id,
                    principalTable: "task",
                    principalColumn: "id",
                    onDelete: ReferentialAction.SetNull);
            });

        // A grant ties one agent to one certificate policy. expires_at is optional, and there is
        // no deleted_at. The unique (id_agent, id_certificate_policy) index below has no filter,
        // so a second grant for the same pair fails. Re-granting has to update or delete the
        // existing row.
        migrationBuilder.CreateTable(
            name: "certificate_policy_grant",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                id_agent = table.Column<Guid>(type: "uuid", nullable: false),
                id_certificate_policy = table.Column<Guid>(type: "uuid", nullable: false),
                created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                expires_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_certificate_policy_grant", x => x.id);
                // A grant is removed when its agent is deleted.
                table.ForeignKey(
                    name: "FK_certificate_policy_grant_agent_id_agent",
                    column: x => x.id_agent,
                    principalTable: "agent",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
                // It is also removed when its policy is hard-deleted. Soft-deleting the policy
                // through deleted_at leaves the grant in place.
                table.ForeignKey(
                    name: "FK_certificate_policy_grant_certificate_policy_id_certificate_~",
                    column: x => x.id_certificate_policy,
                    principalTable: "certificate_policy",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
            });

        // A request names one agent, a primary DNS name, a required JSON list of SANs and a
        // 16-character status. It can point at a CSR secret, a managed certificate, a processing
        // task, a profile and the backend actually used. All five are optional and are set to null
        // when their target is deleted. key_algorithm falls back to 'either' when an insert omits
        // it.
        migrationBuilder.CreateTable(
            name: "certificate_request",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                id_agent = table.Column<Guid>(type: "uuid", nullable: false),
                id_csr_secret = table.Column<Guid>(type: "uuid", nullable: true),
                id_managed_certificate = table.Column<Guid>(type: "uuid", nullable: true),
                id_processing_alrelio_task = table.Column<Guid>(type: "uuid", nullable: true),
                completed_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                csr_subject_override_json = table.Column<string>(type: "text", nullable: true),
                failure_reason = table.Column<string>(type: "character varying(1024)", maxLength: 1024, nullable: true),
                id_ca_profile = table.Column<Guid>(type: "uuid", nullable: true),
                id_ca_profile_backend_used = table.Column<Guid>(type: "uuid", nullable: true),
                key_algorithm = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false, defaultValue: "either"),
                key_source = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                primary_dns_name = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                subject_alternative_names_json = table.Column<string>(type: "text", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_certificate_request", x => x.id);
                // Deleting the agent removes its requests. Through id_certificate_request, that
                // also removes every certificate issued from those requests.
                table.ForeignKey(
                    name: "FK_certificate_request_agent_id_agent",
                    column: x => x.id_agent,
                    principalTable: "agent",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
                // id_ca_profile and id_ca_profile_backend_used are separate columns with separate
                // constraints. The database does not check that the backend belongs to the named
                // profile. Deleting either target keeps the request and clears only that one
                // column.
                table.ForeignKey(
                    name: "FK_certificate_request_ca_profile_backend_id_ca_profile_backen~",
                    column: x => x.id_ca_profile_backend_used,
                    principalTable: "ca_profile_backend",
                    principalColumn: "id",
                    onDelete: ReferentialAction.SetNull);
                table.ForeignKey(
                    name: "FK_certificate_request_ca_profile_id_ca_profile",
                    column: x => x.id_ca_profile,
                    principalTable: "ca_profile",
                    principalColumn: "id",
                    onDelete: ReferentialAction.SetNull);
                // Deleting the CSR secret keeps the request with id_csr_secret null.
                table.ForeignKey(
                    name: "FK_certificate_request_encrypted_secret_id_csr_secret",
                    column: x => x.id_csr_secret,
                    principalTable: "encrypted_secret",
                    principalColumn: "id",
                    onDelete: ReferentialAction.SetNull);
                // If the managed certificate is deleted, the request keeps its own
                // primary_dns_name and SAN list. It loses only the link.
                table.ForeignKey(
                    name: "FK_certificate_request_managed_certificate_id_managed_certific~",
                    column: x => x.id_managed_certificate,
                    principalTable: "managed_certificate",
                    principalColumn: "id",
                    onDelete: ReferentialAction.SetNull);
                // Deleting the processing task clears the link and keeps the request and its
                // status.
                table.ForeignKey(
                    name: "FK_certificate_request_task_id_processing_alrelio_task",
                    column: x => x.id_processing_alrelio_task,
                    principalTable: "task",
                    principalColumn: "id",
                    onDelete: ReferentialAction.SetNull);
            });

        // A join row between domains and providers, with its own id and soft delete. The filtered
        // unique index below allows one live link per pair. After a soft delete the same pair can
        // be linked again, which leaves older rows with deleted_at set beside the live one.
        migrationBuilder.CreateTable(
            name: "dns_domain_dns_provider",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                dns_domain_id = table.Column<Guid>(type: "uuid", nullable: false),
                dns_provider_id = table.Column<Guid>(type: "uuid", nullable: false),
                created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_dns_domain_dns_provider", x => x.id);
                // Hard-deleting the domain removes its provider links.
                table.ForeignKey(
                    name: "FK_dns_domain_dns_provider_dns_domain_dns_domain_id",
                    column: x => x.dns_domain_id,
                    principalTable: "dns_domain",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
                // Hard-deleting the provider likewise removes the links, whichever domains they
                // belong to.
                table.ForeignKey(
                    name: "FK_dns_domain_dns_provider_dns_provider_dns_provider_id",
                    column: x => x.dns_provider_id,
                    principalTable: "dns_provider",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Records belong to one domain and may name the provider they came from through
        // source_provider_id. origin is a 16-character string, and priority and ttl_seconds are
        // nullable. The composite index over domain, name, type, content and priority is not
        // unique, so identical record rows can coexist.
        migrationBuilder.CreateTable(
            name: "dns_record",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                dns_domain_id = table.Column<Guid>(type: "uuid", nullable: false),
                source_provider_id = table.Column<Guid>(type: "uuid", nullable: true),
                content = table.Column<string>(type: "character varying(4096)", maxLength: 4096, nullable: false),
                created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                name = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                origin = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                priority = table.Column<int>(type: "integer", nullable: true),
                record_type = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                ttl_seconds = table.Column<int>(type: "integer", nullable: true),
                updated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_dns_record", x => x.id);
                table.ForeignKey(
                    name: "FK_dns_record_dns_domain_dns_domain_id",
                    column: x => x.dns_domain_id,
                    principalTable: "dns_domain",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
                // Deleting the source provider keeps the records and sets source_provider_id to
                // null.
                table.ForeignKey(
                    name: "FK_dns_record_dns_provider_source_provider_id",
                    column: x => x.source_provider_id,
                    principalTable: "dns_provider",
                    principalColumn: "id",
                    onDelete: ReferentialAction.SetNull);
            });

        // Each op belongs to one sync apply and one provider and describes one RRset change
        // through op_type, rrset_name, rrset_type, value_content and an optional TTL.
        // attempt_count, state and last_error are the retry bookkeeping. dns_domain_id has no
        // foreign key, so a domain delete reaches these rows only through the cascade from
        // dns_sync_apply.
        migrationBuilder.CreateTable(
            name: "dns_zone_apply_op",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                dns_provider_id = table.Column<Guid>(type: "uuid", nullable: false),
                dns_sync_apply_id = table.Column<Guid>(type: "uuid", nullable: false),
                attempt_count = table.Column<int>(type: "integer", nullable: false),
                completed_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                dns_domain_id = table.Column<Guid>(type: "uuid", nullable: false),
                last_error = table.Column<string>(type: "character varying(2048)", maxLength: 2048, nullable: true),
                op_type = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                rrset_name = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                rrset_type = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                state = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                ttl_seconds = table.Column<int>(type: "integer", nullable: true),
                updated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                value_content = table.Column<string>(type: "character varying(4096)", maxLength: 4096, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_dns_zone_apply_op", x => x.id);
                // Deleting the provider removes its pending and finished ops. Decisions that
                // pointed at those ops keep existing with provider_op_id null.
                table.ForeignKey(
                    name: "FK_dns_zone_apply_op_dns_provider_dns_provider_id",
                    column: x => x.dns_provider_id,
                    principalTable: "dns_provider",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
                // Deleting the apply removes all of its ops.
                table.ForeignKey(
                    name: "FK_dns_zone_apply_op_dns_sync_apply_dns_sync_apply_id",
                    column: x => x.dns_sync_apply_id,
                    principalTable: "dns_sync_apply",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Records one operator action, with request and response summaries in jsonb, an outcome
        // and an optional failure reason. completed_at is required here, while the other tables
        // with that column allow null. target_resource_id is a string rather than a uuid, so it
        // can hold any identifier and is not checked against any table.
        migrationBuilder.CreateTable(
            name: "operator_audit_log",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                linked_apply_id = table.Column<Guid>(type: "uuid", nullable: true),
                completed_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                correlation_id = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                failure_reason = table.Column<string>(type: "character varying(2048)", maxLength: 2048, nullable: true),
                operation_type = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                outcome = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                request_summary = table.Column<string>(type: "jsonb", nullable: true),
                requested_by_user_id = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                response_summary = table.Column<string>(type: "jsonb", nullable: true),
                target_resource_id = table.Column<string>(type: "character varying(1024)", maxLength: 1024, nullable: false),
                target_resource_label = table.Column<string>(type: "character varying(1024)", maxLength: 1024, nullable: true),
                target_resource_type = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_operator_audit_log", x => x.id);
                // The apply link is optional. An audit entry outlives the apply it names, because
                // the link is set to null when the apply is deleted.
                table.ForeignKey(
                    name: "FK_operator_audit_log_dns_sync_apply_linked_apply_id",
                    column: x => x.linked_apply_id,
                    principalTable: "dns_sync_apply",
                    principalColumn: "id",
                    onDelete: ReferentialAction.SetNull);
            });

        // Each issued certificate belongs to one agent and exactly one request (see the unique
        // index below), optionally to a managed certificate. It can link to a predecessor and a
        // successor in the same table. storage_relative_path is required. status_kind defaults to
        // 'ok' and rekey_revoke_attempt_count defaults to 0 when an insert omits them. The other
        // rekey and revoke columns are nullable.
        migrationBuilder.CreateTable(
            name: "certificate",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                id_agent = table.Column<Guid>(type: "uuid", nullable: false),
                id_certificate_request = table.Column<Guid>(type: "uuid", nullable: false),
                id_managed_certificate = table.Column<Guid>(type: "uuid", nullable: true),
                id_predecessor_certificate = table.Column<Guid>(type: "uuid", nullable: true),
                id_successor_certificate = table.Column<Guid>(type: "uuid", nullable: true),
                certificate_thumbprint_sha256 = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                csr_public_key_thumbprint_sha256 = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                id_pending_replacement_request = table.Column<Guid>(type: "uuid", nullable: true),
                issued_subject_json = table.Column<string>(type: "text", nullable: true),
                key_algorithm = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                key_source = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                not_after = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                not_before = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                status_kind = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false, defaultValue: "ok"),
                pending_revocation_reason = table.Column<string>(type: "character varying(1024)", maxLength: 1024, nullable: true),
                primary_dns_name = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                rekey_error_message = table.Column<string>(type: "character varying(2048)", maxLength: 2048, nullable: true),
                rekey_next_revoke_attempt_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                rekey_revoke_attempt_count = table.Column<int>(type: "integer", nullable: false, defaultValue: 0),
                rekey_started_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                scheduled_revoke_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                storage_relative_path = table.Column<string>(type: "character varying(1024)", maxLength: 1024, nullable: false),
                successor_kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true)
            },
            constraints: table =>
            {
                // id_pending_replacement_request is a uuid without a foreign key, so only the five
                // constraints below bind this table to others.
                table.PrimaryKey("PK_certificate", x => x.id);
                // Deleting the agent removes its certificates directly. The request cascade covers
                // the same rows a second way.
                table.ForeignKey(
                    name: "FK_certificate_agent_id_agent",
                    column: x => x.id_agent,
                    principalTable: "agent",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
                // Predecessor and successor point into this same table, and set-null breaks only
                // the link on the surviving side. In a chain A → B → C, hard-deleting B leaves
                // A.id_successor_certificate and C.id_predecessor_certificate null, while A and C
                // remain.
                table.ForeignKey(
                    name: "FK_certificate_certificate_id_predecessor_certificate",
                    column: x => x.id_predecessor_certificate,
                    principalTable: "certificate",
                    principalColumn: "id",
                    onDelete: ReferentialAction.SetNull);
                table.ForeignKey(
                    name: "FK_certificate_certificate_id_successor_certificate",
                    column: x => x.id_successor_certificate,
                    principalTable: "certificate",
                    principalColumn: "id",
                    onDelete: ReferentialAction.SetNull);
                // A certificate cannot outlive its request, because deleting the request deletes
                // the certificate and, through it, its CA state rows.
                table.ForeignKey(
                    name: "FK_certificate_certificate_request_id_certificate_request",
                    column: x => x.id_certificate_request,
                    principalTable: "certificate_request",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
                // Deleting the managed certificate keeps the issued certificates and clears only
                // their id_managed_certificate.
                table.ForeignKey(
                    name: "FK_certificate_managed_certificate_id_managed_certificate",
                    column: x => x.id_managed_certificate,
                    principalTable: "managed_certificate",
                    principalColumn: "id",
                    onDelete: ReferentialAction.SetNull);
            });

        // Records the choice made for one RRset value within a sync apply: the choice, the
        // resulting applied_db_change, jsonb before-images of the database and observed values,
        // and the provider outcome. affected_record_id is a uuid with no foreign key to
        // dns_record. provider_op_id optionally links the zone op that carried the change out.
        migrationBuilder.CreateTable(
            name: "dns_sync_apply_decision",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                dns_provider_id = table.Column<Guid>(type: "uuid", nullable: false),
                dns_sync_apply_id = table.Column<Guid>(type: "uuid", nullable: false),
                provider_op_id = table.Column<Guid>(type: "uuid", nullable: true),
                applied_db_change = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                choice = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: false),
                affected_record_id = table.Column<Guid>(type: "uuid", nullable: true),
                pre_image_db_value = table.Column<string>(type: "jsonb", nullable: true),
                pre_image_observed_value = table.Column<string>(type: "jsonb", nullable: true),
                provider_outcome_message = table.Column<string>(type: "character varying(2048)", maxLength: 2048, nullable: true),
                provider_outcome_state = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: false),
                rrset_name = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                rrset_type = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                value_content = table.Column<string>(type: "character varying(4096)", maxLength: 4096, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_dns_sync_apply_decision", x => x.id);
                // A decision is removed when its provider is deleted.
                table.ForeignKey(
                    name: "FK_dns_sync_apply_decision_dns_provider_dns_provider_id",
                    column: x => x.dns_provider_id,
                    principalTable: "dns_provider",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
                // A decision is also removed with its sync apply.
                table.ForeignKey(
                    name: "FK_dns_sync_apply_decision_dns_sync_apply_dns_sync_apply_id",
                    column: x => x.dns_sync_apply_id,
                    principalTable: "dns_sync_apply",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
                // If only the zone op is deleted, the decision stays and loses its provider_op_id.
                table.ForeignKey(
                    name: "FK_dns_sync_apply_decision_dns_zone_apply_op_provider_op_id",
                    column: x => x.provider_op_id,
                    principalTable: "dns_zone_apply_op",
                    principalColumn: "id",
                    onDelete: ReferentialAction.SetNull);
            });

        // Tracks a certificate's status at the CA: provider_kind, status_kind, revocation details,
        // and a check schedule in last_checked_at and next_check_at. id_ca_profile_backend is a
        // uuid without a foreign key. The filtered unique index below allows one live state row
        // per certificate, so a replacement requires soft-deleting the old row first.
        migrationBuilder.CreateTable(
            name: "certificate_ca_state",
            columns: table => new
            {
                id = table.Column<Guid>(type: "uuid", nullable: false),
                id_certificate = table.Column<Guid>(type: "uuid", nullable: false),
                created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                id_ca_profile_backend = table.Column<Guid>(type: "uuid", nullable: true),
                last_check_error = table.Column<string>(type: "character varying(2048)", maxLength: 2048, nullable: true),
                last_checked_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                next_check_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                provider_kind = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                revocation_reason = table.Column<string>(type: "character varying(1024)", maxLength: 1024, nullable: true),
                revoked_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                status_kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_certificate_ca_state", x => x.id);
                // State rows are removed with their certificate.
                table.ForeignKey(
                    name: "FK_certificate_ca_state_certificate_id_certificate",
                    column: x => x.id_certificate,
                    principalTable: "certificate",
                    principalColumn: "id",
                    onDelete: ReferentialAction.Cascade);
            });

        // All indexes are created after every table exists. This filter makes a partial unique
        // index: names need to be unique only among rows with deleted_at null. A soft-deleted
        // agent 'build-01' does not block a new 'build-01', but two live agents with that name
        // fail.
        migrationBuilder.CreateIndex(
            name: "IX_agent_name",
            table: "agent",
            column: "name",
            unique: true,
            filter: "deleted_at IS NULL");

        // PostgreSQL does not index referencing columns on its own. Plain indexes like this one on
        // foreign-key columns let joins, and the cascade or set-null work on a parent delete, find
        // child rows without scanning the whole child table.
        migrationBuilder.CreateIndex(
            name: "IX_agent_credential_id_agent",
            table: "agent_credential",
            column: "id_agent");

        // The filter keeps only credentials with both revoked_at and deleted_at null, so a
        // thumbprint lookup through this index sees active credentials alone. The index is not
        // unique, so two active credentials may share a thumbprint.
        migrationBuilder.CreateIndex(
            name: "IX_agent_credential_thumbprint_sha256",
            table: "agent_credential",
            column: "thumbprint_sha256",
            filter: "revoked_at IS NULL AND deleted_at IS NULL");

        migrationBuilder.CreateIndex(
            name: "IX_agent_enrollment_token_id_agent",
            table: "agent_enrollment_token",
            column: "id_agent");

        // The leading id_alrelio_task column also serves the foreign-key lookups from task, so no
        // separate index on it is created.
        migrationBuilder.CreateIndex(
            name: "IX_alrelio_task_log_entry_id_alrelio_task_sequence",
            table: "alrelio_task_log_entry",
            columns: new[] { "id_alrelio_task", "sequence" },
            unique: true);

        // Profile names are unique among live profiles only, as with agent names.
        migrationBuilder.CreateIndex(
            name: "IX_ca_profile_name",
            table: "ca_profile",
            column: "name",
            unique: true,
            filter: "deleted_at IS NULL");

        migrationBuilder.CreateIndex(
            name: "IX_ca_profile_backend_id_ca_profile",
            table: "ca_profile_backend",
            column: "id_ca_profile");

        migrationBuilder.CreateIndex(
            name: "IX_ca_profile_backend_id_credential_secret",
            table: "ca_profile_backend",
            column: "id_credential_secret");

        migrationBuilder.CreateIndex(
            name: "IX_certificate_id_agent_primary_dns_name",
            table: "certificate",
            columns: new[] { "id_agent", "primary_dns_name" },
            unique: true,
            filter: "deleted_at IS NULL AND status_kind = 'pending_rekey_issuance'");

        // A plain composite index for lookups by agent and name, with or without deleted_at. Its
        // leading id_agent column also covers the certificate-to-agent foreign key, which has no
        // separate index.
        migrationBuilder.CreateIndex(
            name: "IX_certificate_id_agent_primary_dns_name_deleted_at",
            table: "certificate",
            columns: new[] { "id_agent", "primary_dns_name", "deleted_at" });

        // Each request yields at most one certificate row; a second certificate for the same
        // request fails on insert.
        migrationBuilder.CreateIndex(
            name: "IX_certificate_id_certificate_request",
            table: "certificate",
            column: "id_certificate_request",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_certificate_id_managed_certificate",
            table: "certificate",
            column: "id_managed_certificate");

        // The two self-link indexes let the set-null on a certificate delete find the rows whose
        // predecessor or successor is the deleted row.
        migrationBuilder.CreateIndex(
            name: "IX_certificate_id_predecessor_certificate",
            table: "certificate",
            column: "id_predecessor_certificate");

        migrationBuilder.CreateIndex(
            name: "IX_certificate_id_successor_certificate",
            table: "certificate",
            column: "id_successor_certificate");

        // One live CA state row per certificate. Soft-deleted rows fall outside the filter, so
        // history rows may pile up for the same certificate.
        migrationBuilder.CreateIndex(
            name: "IX_certificate_ca_state_id_certificate",
            table: "certificate_ca_state",
            column: "id_certificate",
            unique: true,
            filter: "deleted_at IS NULL");

        // Filtered to live rows and sorted by status_kind, then next_check_at. Rows of one status
        // can therefore be read in next_check_at order without scanning soft-deleted rows.
        migrationBuilder.CreateIndex(
            name: "IX_certificate_ca_state_status_kind_next_check_at",
            table: "certificate_ca_state",
            columns: new[] { "status_kind", "next_check_at" },
            filter: "deleted_at IS NULL");

        migrationBuilder.CreateIndex(
            name: "IX_certificate_policy_id_ca_profile",
            table: "certificate_policy",
            column: "id_ca_profile");

        migrationBuilder.CreateIndex(
            name: "IX_certificate_policy_id_dns_domain",
            table: "certificate_policy",
            column: "id_dns_domain");

        // Unfiltered uniqueness on (agent, policy). Its leading id_agent column also serves the
        // agent foreign key, which has no index of its own.
        migrationBuilder.CreateIndex(
            name: "IX_certificate_policy_grant_id_agent_id_certificate_policy",
            table: "certificate_policy_grant",
            columns: new[] { "id_agent", "id_certificate_policy" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_certificate_policy_grant_id_certificate_policy",
            table: "certificate_policy_grant",
            column: "id_certificate_policy");

        migrationBuilder.CreateIndex(
            name: "IX_certificate_request_id_agent",
            table: "certificate_request",
            column: "id_agent");

        migrationBuilder.CreateIndex(
            name: "IX_certificate_request_id_ca_profile",
            table: "certificate_request",
            column: "id_ca_profile");

        migrationBuilder.CreateIndex(
            name: "IX_certificate_request_id_ca_profile_backend_used",
            table: "certificate_request",
            column: "id_ca_profile_backend_used");

        migrationBuilder.CreateIndex(
            name: "IX_certificate_request_id_csr_secret",
            table: "certificate_request",
            column: "id_csr_secret");

        migrationBuilder.CreateIndex(
            name: "IX_certificate_request_id_managed_certificate",
            table: "certificate_request",
            column: "id_managed_certificate");

        migrationBuilder.CreateIndex(
            name: "IX_certificate_request_id_processing_alrelio_task",
            table: "certificate_request",
            column: "id_processing_alrelio_task");

        // Unique across every row, since dns_domain has no soft-delete column.
        migrationBuilder.CreateIndex(
            name: "IX_dns_domain_dns_name",
            table: "dns_domain",
            column: "dns_name",
            unique: true);

        // One live link per (domain, provider) pair. The separate index on dns_provider_id covers
        // lookups from the provider side, which this composite cannot serve.
        migrationBuilder.CreateIndex(
            name: "IX_dns_domain_dns_provider_dns_domain_id_dns_provider_id",
            table: "dns_domain_dns_provider",
            columns: new[] { "dns_domain_id", "dns_provider_id" },
            unique: true,
            filter: "deleted_at IS NULL");

        migrationBuilder.CreateIndex(
            name: "IX_dns_domain_dns_provider_dns_provider_id",
            table: "dns_domain_dns_provider",
            column: "dns_provider_id");

        migrationBuilder.CreateIndex(
            name: "IX_dns_provider_credential_secret_id",
            table: "dns_provider",
            column: "credential_secret_id");

        migrationBuilder.CreateIndex(
            name: "IX_dns_record_dns_domain_id",
            table: "dns_record",
            column: "dns_domain_id");

        // Not unique, so it speeds up matching of an existing record by domain, name, type,
        // content and priority without enforcing one row per combination.
        migrationBuilder.CreateIndex(
            name: "IX_dns_record_dns_domain_id_name_record_type_content_priority",
            table: "dns_record",
            columns: new[] { "dns_domain_id", "name", "record_type", "content", "priority" });

        migrationBuilder.CreateIndex(
            name: "IX_dns_record_source_provider_id",
            table: "dns_record",
            column: "source_provider_id");

        // Lets the applies of one domain be read in created_at order. Its leading dns_domain_id
        // column also covers the domain foreign key.
        migrationBuilder.CreateIndex(
            name: "IX_dns_sync_apply_dns_domain_id_created_at",
            table: "dns_sync_apply",
            columns: new[] { "dns_domain_id", "created_at" });

        migrationBuilder.CreateIndex(
            name: "IX_dns_sync_apply_linked_alrelio_task_id",
            table: "dns_sync_apply",
            column: "linked_alrelio_task_id");

        migrationBuilder.CreateIndex(
            name: "IX_dns_sync_apply_tracking_alrelio_task_id",
            table: "dns_sync_apply",
            column: "tracking_alrelio_task_id");

        migrationBuilder.CreateIndex(
            name: "IX_dns_sync_apply_decision_dns_provider_id",
            table: "dns_sync_apply_decision",
            column: "dns_provider_id");

        migrationBuilder.CreateIndex(
            name: "IX_dns_sync_apply_decision_dns_sync_apply_id",
            table: "dns_sync_apply_decision",
            column: "dns_sync_apply_id");

        migrationBuilder.CreateIndex(
            name: "IX_dns_sync_apply_decision_provider_op_id",
            table: "dns_sync_apply_decision",
            column: "provider_op_id");

        migrationBuilder.CreateIndex(
            name: "IX_dns_zone_apply_op_dns_provider_id",
            table: "dns_zone_apply_op",
            column: "dns_provider_id");

        migrationBuilder.CreateIndex(
            name: "IX_dns_zone_apply_op_dns_sync_apply_id",
            table: "dns_zone_apply_op",
            column: "dns_sync_apply_id");

        // Sorted by state first, so ops in one state can be selected per provider. The separate
        // dns_provider_id index covers provider-only lookups.
        migrationBuilder.CreateIndex(
            name: "IX_dns_zone_apply_op_state_dns_provider_id",
            table: "dns_zone_apply_op",
            columns: new[] { "state", "dns_provider_id" });

        // Rejects a second secret with the same key_reference, across all rows.
        migrationBuilder.CreateIndex(
            name: "IX_encrypted_secret_key_reference",
            table: "encrypted_secret",
            column: "key_reference",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_kmc_audit_log_timestamp_utc",
            table: "kmc_audit_log",
            column: "timestamp_utc");

        migrationBuilder.CreateIndex(
            name: "IX_licensing_hub_binding_id_hub_credential_secret",
            table: "licensing_hub_binding",
            column: "id_hub_credential_secret");

        migrationBuilder.CreateIndex(
            name: "IX_licensing_hub_binding_id_license_assertion_secret",
            table: "licensing_hub_binding",
            column: "id_license_assertion_secret");

        migrationBuilder.CreateIndex(
            name: "IX_licensing_hub_binding_id_license_attach_token_secret",
            table: "licensing_hub_binding",
            column: "id_license_attach_token_secret");

        // One live binding per subscription. A soft-deleted binding keeps its id_subscription but
        // no longer counts.
        migrationBuilder.CreateIndex(
            name: "IX_licensing_hub_binding_id_subscription",
            table: "licensing_hub_binding",
            column: "id_subscription",
            unique: true,
            filter: "deleted_at IS NULL");

        // One live managed certificate per (domain, primary DNS name). Its leading dns_domain_id
        // also covers the domain foreign key.
        migrationBuilder.CreateIndex(
            name: "IX_managed_certificate_dns_domain_id_primary_dns_name",
            table: "managed_certificate",
            columns: new[] { "dns_domain_id", "primary_dns_name" },
            unique: true,
            filter: "deleted_at IS NULL");

        migrationBuilder.CreateIndex(
            name: "IX_managed_certificate_id_ca_profile",
            table: "managed_certificate",
            column: "id_ca_profile");

        // The operator_audit_log indexes all end in created_at, so entries filtered by operation
        // type, user or target can be read in time order.
        migrationBuilder.CreateIndex(
            name: "IX_operator_audit_log_created_at",
            table: "operator_audit_log",
            column: "created_at");

        migrationBuilder.CreateIndex(
            name: "IX_operator_audit_log_linked_apply_id",
            table: "operator_audit_log",
            column: "linked_apply_id");

        migrationBuilder.CreateIndex(
            name: "IX_operator_audit_log_operation_type_created_at",
            table: "operator_audit_log",
            columns: new[] { "operation_type", "created_at" });

        migrationBuilder.CreateIndex(
            name: "IX_operator_audit_log_requested_by_user_id_created_at",
            table: "operator_audit_log",
            columns: new[] { "requested_by_user_id", "created_at" });

        // The index name ends in ~ because it is shortened to PostgreSQL's 63-character identifier
        // limit. It covers target type, target id and created_at.
        migrationBuilder.CreateIndex(
            name: "IX_operator_audit_log_target_resource_type_target_resource_id_~",
            table: "operator_audit_log",
            columns: new[] { "target_resource_type", "target_resource_id", "created_at" });

        migrationBuilder.CreateIndex(
            name: "IX_platform_certificate_authority_id_ca_key_secret",
            table: "platform_certificate_authority",
            column: "id_ca_key_secret");

        // Task lookups are indexed by created_at and by task_type separately, with no index on
        // status.
        migrationBuilder.CreateIndex(
            name: "IX_task_created_at",
            table: "task",
            column: "created_at");

        migrationBuilder.CreateIndex(
            name: "IX_task_task_type",
            table: "task",
            column: "task_type");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Down removes the tables in an order where each is dropped after every table whose
        // foreign keys reference it. Dropping a table in PostgreSQL also drops its indexes and
        // constraints, so no index is dropped separately.
        migrationBuilder.DropTable(
            name: "agent_credential");

        migrationBuilder.DropTable(
            name: "agent_enrollment_token");

        // certificate_ca_state goes before certificate, the table its cascade link points at.
        migrationBuilder.DropTable(
            name: "certificate_ca_state");

        migrationBuilder.DropTable(
            name: "certificate_policy_grant");

        migrationBuilder.DropTable(
            name: "alrelio_task_log_entry");

        migrationBuilder.DropTable(
            name: "dns_domain_dns_provider");

        migrationBuilder.DropTable(
            name: "dns_record");

        migrationBuilder.DropTable(
            name: "dns_sync_apply_decision");

        migrationBuilder.DropTable(
            name: "kmc_audit_log");

        // The binding goes early because its restrict links would otherwise block nothing here,
        // but it must precede encrypted_secret.
        migrationBuilder.DropTable(
            name: "licensing_hub_binding");

        migrationBuilder.DropTable(
            name: "licensing_install");

        migrationBuilder.DropTable(
            name: "operator_audit_log");

        migrationBuilder.DropTable(
            name: "platform_certificate_authority");

        // certificate is dropped after certificate_ca_state, the one table that references it,
        // apart from its own self-links.
        migrationBuilder.DropTable(
            name: "certificate");

        migrationBuilder.DropTable(
            name: "certificate_policy");

        migrationBuilder.DropTable(
            name: "dns_zone_apply_op");

        // certificate_request follows certificate, which referenced it.
        migrationBuilder.DropTable(
            name: "certificate_request");

        migrationBuilder.DropTable(
            name: "dns_provider");

        // dns_sync_apply follows its ops, decisions and the operator audit log that referenced it.
        migrationBuilder.DropTable(
            name: "dns_sync_apply");

        // agent is dropped after credentials, tokens, grants, certificates and requests are gone.
        migrationBuilder.DropTable(
            name: "agent");

        migrationBuilder.DropTable(
            name: "ca_profile_backend");

        migrationBuilder.DropTable(
            name: "managed_certificate");

        migrationBuilder.DropTable(
            name: "task");

        // encrypted_secret waits for the backends, providers, requests, hub bindings and platform
        // CA rows that referenced it.
        migrationBuilder.DropTable(
            name: "encrypted_secret");

        migrationBuilder.DropTable(
            name: "ca_profile");

        // dns_domain is dropped last, after every table that referenced it: policies, managed
        // certificates, sync applies, provider links and records.
        migrationBuilder.DropTable(
            name: "dns_domain");
    }
}
