/*
 * Soft-deletes active geo-reference target rows whose IPv4 or hostname is missing, using one raw
 * SQL update in the upgrade step.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace AlreLio.Data.Migrations
{
    /// <summary>
    /// Retire Atlas geo-reference targets that are not yet deleted but are missing a hostname or IPv4.
    /// </summary>
    [DbContext(typeof(AlreLioDbContext))]
    [Migration("20260609174046_AtlasGeoReferenceRequireHostnameIpv4")]
    public partial class AtlasGeoReferenceRequireHostnameIpv4 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // btrim makes whitespace-only values count as missing, and the deleted_at IS NULL
            // filter leaves rows already deleted with their original timestamp.
            migrationBuilder.Sql(
                """
                UPDATE atlas_geo_reference_target
                SET is_active = false,
                    deleted_at = NOW() AT TIME ZONE 'UTC'
                WHERE deleted_at IS NULL
                  AND (
                    ipv4 IS NULL OR btrim(ipv4) = ''
                    OR hostname IS NULL OR btrim(hostname) = ''
                  );
                """);
        }

        /// <summary>
        /// Rolling back restores nothing, so retired rows stay inactive and deleted.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
