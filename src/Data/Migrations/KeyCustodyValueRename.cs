/*
 * Renames stored key custody values in the managed_certificate and certificate_policy tables. Up
 * drops the "_required" suffix from two values, and Down adds it back. Each value in each table
 * gets its own UPDATE, and it matches only the exact old string, so other custody values stay as
 * they are.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace AlreLio.Data.Migrations
{
    /// <inheritdoc />
    public partial class KeyCustodyValueRename : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only exact matches change, so rows already holding 'tpm_wrapped_disk' are left
            // alone, and running Up again changes nothing more.
            migrationBuilder.Sql(
                """
                UPDATE managed_certificate
                SET key_custody = 'tpm_wrapped_disk'
                WHERE key_custody = 'tpm_wrapped_disk_required';
                """);
            migrationBuilder.Sql(
                """
                UPDATE managed_certificate
                SET key_custody = 'software_sealed'
                WHERE key_custody = 'software_sealed_required';
                """);
            // certificate_policy gets the same two renames as managed_certificate, so both tables
            // use one spelling after Up.
            migrationBuilder.Sql(
                """
                UPDATE certificate_policy
                SET key_custody = 'tpm_wrapped_disk'
                WHERE key_custody = 'tpm_wrapped_disk_required';
                """);
            migrationBuilder.Sql(
                """
                UPDATE certificate_policy
                SET key_custody = 'software_sealed'
                WHERE key_custody = 'software_sealed_required';
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down also adds the suffix to any row that held 'tpm_wrapped_disk' before Up ran,
            // because after Up those rows match the renamed ones.
            migrationBuilder.Sql(
                """
                UPDATE managed_certificate
                SET key_custody = 'tpm_wrapped_disk_required'
                WHERE key_custody = 'tpm_wrapped_disk';
                """);
            migrationBuilder.Sql(
                """
                UPDATE managed_certificate
                SET key_custody = 'software_sealed_required'
                WHERE key_custody = 'software_sealed';
                """);
            migrationBuilder.Sql(
                """
                UPDATE certificate_policy
                SET key_custody = 'tpm_wrapped_disk_required'
                WHERE key_custody = 'tpm_wrapped_disk';
                """);
            migrationBuilder.Sql(
                """
                UPDATE certificate_policy
                SET key_custody = 'software_sealed_required'
                WHERE key_custody = 'software_sealed';
                """);
        }
    }
}
