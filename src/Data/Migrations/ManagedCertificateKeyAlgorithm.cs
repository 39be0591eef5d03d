/*
 * Adds a required key_algorithm text column to managed_certificate when applied, and drops it
 * again when rolled back.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace AlreLio.Data.Migrations
{
    /// <inheritdoc />
    public partial class ManagedCertificateKeyAlgorithm : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is not nullable, the "either" default is what lets rows already
            // in the table receive a value as the column is added.
            migrationBuilder.AddColumn<string>(
                name: "key_algorithm",
                table: "managed_certificate",
                type: "character varying(32)",
                maxLength: 32,
                nullable: false,
                defaultValue: "either");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored values, so applying Up again gives every row
            // "either".
            migrationBuilder.DropColumn(
                name: "key_algorithm",
                table: "managed_certificate");
        }
    }
}
