/*
 * Schema migration that adds identity-related columns to the agent and agent_credential tables and
 * creates the agent_identity_certificate_authority table, which references encrypted_secret and
 * platform_certificate_authority. Up applies these changes when the database migrates forward, and
 * Down reverses them on rollback. Every added column except policy_version is nullable, so
 * existing rows stay valid without a backfill.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace AlreLio.Data.Migrations
{
    /// <inheritdoc />
    public partial class AgentIdentityPillar : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This column and the next two have no default, so every credential row that already
            // exists holds NULL in them after Up.
            migrationBuilder.AddColumn<string>(
                name: "custody_profile",
                table: "agent_credential",
                type: "character varying(32)",
                maxLength: 32,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "public_key_fingerprint_sha256",
                table: "agent_credential",
                type: "character varying(64)",
                maxLength: 64,
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "superseded_at_utc",
                table: "agent_credential",
                type: "timestamp with time zone",
                nullable: true);

            // The same applies to the agent table: these nullable columns read NULL for every
            // agent created before this migration.
            migrationBuilder.AddColumn<string>(
                name: "attestation_status",
                table: "agent",
                type: "character varying(32)",
                maxLength: 32,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "identity_custody_profile",
                table: "agent",
                type: "character varying(32)",
                maxLength: 32,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "node_fingerprint",
                table: "agent",
                type: "character varying(128)",
                maxLength: 128,
                nullable: true);

            // A non-nullable column added to a populated table needs a default. For example, an
            // agent row that exists before Up reads policy_version = 0 afterwards, which matches
            // the model's HasDefaultValue(0) for new inserts.
            migrationBuilder.AddColumn<int>(
                name: "policy_version",
                table: "agent",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "public_key_fingerprint_sha256",
                table: "agent",
                type: "character varying(64)",
                maxLength: 64,
                nullable: true);

            // The id column has no database-side default, so each insert must supply the uuid
            // value.
            migrationBuilder.CreateTable(
                name: "agent_identity_certificate_authority",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    distinguished_name = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                    thumbprint_sha256 = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    certificate_der = table.Column<byte[]>(type: "bytea", nullable: false),
                    not_before = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    not_after = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    id_ca_key_secret = table.Column<Guid>(type: "uuid", nullable: false),
                    id_platform_ca = table.Column<Guid>(type: "uuid", nullable: false),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_agent_identity_certificate_authority", x => x.id);
                    // With Restrict, deleting an encrypted_secret row that is still referenced as
                    // a CA key fails instead of cascading. The constraint name ends in "~" because
                    // it is cut to fit PostgreSQL's 63-character identifier limit.
                    table.ForeignKey(
                        name: "FK_agent_identity_certificate_authority_encrypted_secret_id_ca~",
                        column: x => x.id_ca_key_secret,
                        principalTable: "encrypted_secret",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // The same Restrict rule applies to the parent platform CA: it cannot be
                    // deleted while any identity CA row points at it.
                    table.ForeignKey(
                        name: "FK_agent_identity_certificate_authority_platform_certificate_a~",
                        column: x => x.id_platform_ca,
                        principalTable: "platform_certificate_authority",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // PostgreSQL does not index referencing columns on its own. This index and the next
            // one serve lookups by key secret and by platform CA, as well as the Restrict checks
            // that run when a parent row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_agent_identity_certificate_authority_id_ca_key_secret",
                table: "agent_identity_certificate_authority",
                column: "id_ca_key_secret");

            migrationBuilder.CreateIndex(
                name: "IX_agent_identity_certificate_authority_id_platform_ca",
                table: "agent_identity_certificate_authority",
                column: "id_platform_ca");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table first removes its rows and both foreign keys, and the column
            // drops below do not depend on it. Rollback loses all data held in these tables and
            // columns.
            migrationBuilder.DropTable(
                name: "agent_identity_certificate_authority");

            migrationBuilder.DropColumn(
                name: "custody_profile",
                table: "agent_credential");

            migrationBuilder.DropColumn(
                name: "public_key_fingerprint_sha256",
                table: "agent_credential");

            migrationBuilder.DropColumn(
                name: "superseded_at_utc",
                table: "agent_credential");

            migrationBuilder.DropColumn(
                name: "attestation_status",
                table: "agent");

            migrationBuilder.DropColumn(
                name: "identity_custody_profile",
                table: "agent");

            migrationBuilder.DropColumn(
                name: "node_fingerprint",
                table: "agent");

            // Rollback discards each agent's policy_version, and re-running Up resets it to 0 for
            // every row.
            migrationBuilder.DropColumn(
                name: "policy_version",
                table: "agent");

            migrationBuilder.DropColumn(
                name: "public_key_fingerprint_sha256",
                table: "agent");
        }
    }
}
