/*
 * Drops lookup_source_kind from domain_registration_state on upgrade and adds it back on
 * downgrade, matching the target model where only the DNSSEC state table keeps that column.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace AlreLio.Data.Migrations
{
    /// <inheritdoc />
    public partial class DropDomainRegistrationLookupSourceKind : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The stored values are discarded here, and Down cannot bring them back.
            migrationBuilder.DropColumn(
                name: "lookup_source_kind",
                table: "domain_registration_state");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The column returns as non-nullable, so existing rows get the given default instead
            // of their former values.
            migrationBuilder.AddColumn<string>(
                name: "lookup_source_kind",
                table: "domain_registration_state",
                type: "character varying(32)",
                maxLength: 32,
                nullable: false,
                defaultValue: "");
        }
    }
}
