/*
 * Reclassifies live rows of atlas_geo_reference_target to the 'triangulation_bootstrap' source
 * kind through two raw SQL updates run when the migration is applied; rolling back leaves the rows
 * unchanged.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace AlreLio.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AlreLioDbContext))]
    [Migration("20260609173112_AtlasGeoReferenceTriangulationBootstrapSourceKind")]
    public partial class AtlasGeoReferenceTriangulationBootstrapSourceKind
        : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both named kinds collapse into the one kind, and rows already soft-deleted
            // (deleted_at set) keep their old kind.
            migrationBuilder.Sql(
                """
                UPDATE atlas_geo_reference_target
                SET source_kind = 'triangulation_bootstrap'
                WHERE source_kind IN ('ripe_atlas_anchor', 'tier1_router')
                  AND deleted_at IS NULL;
                """,
                suppressTransaction: false);

            // Operator-defined targets move only when they carry an IPv4 address, so custom
            // targets with a null ipv4 stay 'operator_custom'.
            migrationBuilder.Sql(
                """
                UPDATE atlas_geo_reference_target
                SET source_kind = 'triangulation_bootstrap'
                WHERE source_kind = 'operator_custom'
                  AND ipv4 IS NOT NULL
                  AND deleted_at IS NULL;
                """,
                suppressTransaction: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
