/*
 * Up adds four domain-sync tracking columns to registrar_provider, plus an optional link from
 * dns_domain to registrar_provider with an index and a foreign key. Down undoes this in reverse
 * dependency order. It removes the foreign key and index first, then the columns. Domains stay
 * valid without a registrar, because the link column is nullable and deleting a provider clears it
 * rather than removing domains.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace AlreLio.Data.Migrations
{
    /// <inheritdoc />
    public partial class RegistrarProviderDomainObservation : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable columns, so existing provider rows get null here and need no default.
            migrationBuilder.AddColumn<string>(
                name: "domains_sync_error",
                table: "registrar_provider",
                type: "character varying(2048)",
                maxLength: 2048,
                nullable: true);

            // The column is non-nullable, so rows already in the table receive the empty-string
            // default given here when the column is added.
            migrationBuilder.AddColumn<string>(
                name: "domains_sync_status",
                table: "registrar_provider",
                type: "character varying(16)",
                maxLength: 16,
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<DateTime>(
                name: "last_domains_sync_at_utc",
                table: "registrar_provider",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "next_domains_sync_at_utc",
                table: "registrar_provider",
                type: "timestamp with time zone",
                nullable: true);

            // Left nullable so existing domains remain unlinked, and because the SetNull rule
            // below must be able to write null into it.
            migrationBuilder.AddColumn<Guid>(
                name: "registrar_provider_id",
                table: "dns_domain",
                type: "uuid",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_dns_domain_registrar_provider_id",
                table: "dns_domain",
                column: "registrar_provider_id");

            // With SetNull, deleting a registrar_provider row clears registrar_provider_id on its
            // domains instead of deleting those domains.
            migrationBuilder.AddForeignKey(
                name: "FK_dns_domain_registrar_provider_registrar_provider_id",
                table: "dns_domain",
                column: "registrar_provider_id",
                principalTable: "registrar_provider",
                principalColumn: "id",
                onDelete: ReferentialAction.SetNull);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped before the index and the registrar_provider_id column, since both the
            // constraint and the index depend on that column.
            migrationBuilder.DropForeignKey(
                name: "FK_dns_domain_registrar_provider_registrar_provider_id",
                table: "dns_domain");

            migrationBuilder.DropIndex(
                name: "IX_dns_domain_registrar_provider_id",
                table: "dns_domain");

            migrationBuilder.DropColumn(
                name: "domains_sync_error",
                table: "registrar_provider");

            migrationBuilder.DropColumn(
                name: "domains_sync_status",
                table: "registrar_provider");

            migrationBuilder.DropColumn(
                name: "last_domains_sync_at_utc",
                table: "registrar_provider");

            migrationBuilder.DropColumn(
                name: "next_domains_sync_at_utc",
                table: "registrar_provider");

            migrationBuilder.DropColumn(
                name: "registrar_provider_id",
                table: "dns_domain");
        }
    }
}
