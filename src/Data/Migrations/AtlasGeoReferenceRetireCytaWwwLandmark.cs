/*
 * EF Core migration that soft-deletes geo-reference targets matching one hostname or IPv4 address,
 * and has no rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace AlreLio.Data.Migrations;

[DbContext(typeof(AlreLioDbContext))]
[Migration("20260609180724_AtlasGeoReferenceRetireCytaWwwLandmark")]
public partial class AtlasGeoReferenceRetireCytaWwwLandmark : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Rows are marked inactive with a UTC deletion time rather than removed. The deleted_at IS
        // NULL guard keeps existing deletion times on rows already retired. Hostname matching is
        // case-insensitive, while the IPv4 match is exact.
        migrationBuilder.Sql("UPDATE atlas_geo_reference_target\nSET is_active = false,\n    deleted_at = NOW() AT TIME ZONE 'UTC'\nWHERE deleted_at IS NULL\n  AND (\n    lower(hostname) = 'www.cyta.com.cy'\n    OR ipv4 = '212.31.123.70'\n  );",
            suppressTransaction: false);
    }

    /// <summary>
    /// Empty, so rolling back leaves the retired rows inactive and keeps their deleted_at values.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
