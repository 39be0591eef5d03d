/*
 * Up creates the domain_dnssec_state table, which holds DNSSEC fields, check timing and error
 * columns for each DNS domain, plus two indexes over rows that are not soft-deleted. Down drops
 * the table again.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace AlreLio.Data.Migrations
{
    /// <inheritdoc />
    public partial class DomainDnssecState : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The id column has no database default. The model marks it ValueGeneratedOnAdd, so EF
            // Core supplies the Guid when a row is inserted.
            migrationBuilder.CreateTable(
                name: "domain_dnssec_state",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    id_dns_domain = table.Column<Guid>(type: "uuid", nullable: false),
                    dnssec_kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    has_ds = table.Column<bool>(type: "boolean", nullable: false),
                    has_dnskey = table.Column<bool>(type: "boolean", nullable: false),
                    lookup_source_kind = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    last_checked_at_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    last_check_error = table.Column<string>(type: "character varying(2048)", maxLength: 2048, nullable: true),
                    next_check_at_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    created_at_utc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_domain_dnssec_state", x => x.id);
                    // With cascade, deleting a dns_domain row makes the database delete that
                    // domain's state rows too.
                    table.ForeignKey(
                        name: "FK_domain_dnssec_state_dns_domain_id_dns_domain",
                        column: x => x.id_dns_domain,
                        principalTable: "dns_domain",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The index is unique only where deleted_at is null. A domain can therefore keep any
            // number of soft-deleted rows but only one live row.
            migrationBuilder.CreateIndex(
                name: "IX_domain_dnssec_state_id_dns_domain",
                table: "domain_dnssec_state",
                column: "id_dns_domain",
                unique: true,
                filter: "deleted_at IS NULL");

            // This index is not unique. It covers next_check_at_utc for live rows only, so
            // soft-deleted rows stay out of it.
            migrationBuilder.CreateIndex(
                name: "IX_domain_dnssec_state_next_check_at_utc",
                table: "domain_dnssec_state",
                column: "next_check_at_utc",
                filter: "deleted_at IS NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also drops its indexes and its foreign key, so Down needs no
            // separate steps for them.
            migrationBuilder.DropTable(
                name: "domain_dnssec_state");
        }
    }
}
