/*
 * Creates a PostgreSQL table that stores the registration state of each DNS domain, and removes it
 * again when the migration is rolled back. Up defines the columns, links each row to a dns_domain
 * row, and adds two partial indexes that cover only rows whose deleted_at is null.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace AlreLio.Data.Migrations
{
    /// <inheritdoc />
    public partial class DomainRegistrationState : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Lock kind, attention kinds, lookup source and creation time are NOT NULL, so every
            // insert must supply them. The JSON columns are plain text, so the database does not
            // check that they hold valid JSON.
            migrationBuilder.CreateTable(
                name: "domain_registration_state",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    id_dns_domain = table.Column<Guid>(type: "uuid", nullable: false),
                    registrar_name = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: true),
                    expires_at_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    transfer_lock_kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    contacts_snapshot_json = table.Column<string>(type: "text", nullable: true),
                    attention_kinds_json = table.Column<string>(type: "text", nullable: false),
                    lookup_source_kind = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    last_checked_at_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    last_check_error = table.Column<string>(type: "character varying(2048)", maxLength: 2048, nullable: true),
                    next_check_at_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    created_at_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_domain_registration_state", x => x.id);
                    // Deleting a dns_domain row also deletes its state rows, including
                    // soft-deleted ones.
                    table.ForeignKey(
                        name: "FK_domain_registration_state_dns_domain_id_dns_domain",
                        column: x => x.id_dns_domain,
                        principalTable: "dns_domain",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Allows at most one live row per domain. A soft-deleted row is outside the filter, so
            // a new row can be added after a soft delete, but a second live row fails.
            migrationBuilder.CreateIndex(
                name: "IX_domain_registration_state_id_dns_domain",
                table: "domain_registration_state",
                column: "id_dns_domain",
                unique: true,
                filter: "deleted_at IS NULL");

            // PostgreSQL uses this partial index only for queries whose condition includes
            // deleted_at IS NULL.
            migrationBuilder.CreateIndex(
                name: "IX_domain_registration_state_next_check_at_utc",
                table: "domain_registration_state",
                column: "next_check_at_utc",
                filter: "deleted_at IS NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its indexes and foreign key, and loses all stored
            // state.
            migrationBuilder.DropTable(
                name: "domain_registration_state");
        }
    }
}
