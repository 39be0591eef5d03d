using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace AlreLio.Data.Migrations
{
    /// <summary>
    /// Adds <c>atlas_traceroute_hop_geo.normalized_hostname</c> plus an index, so the hop catalogue can be
    /// filtered by a DNS-name substring on a small, indexed column instead of the full <c>hostname</c>.
    /// Existing rows are backfilled from <c>hostname</c>.
    /// </summary>
    public partial class AtlasTracerouteHopGeoNormalizedHostname : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no default. NULL means no usable name: the backfill
            // leaves it NULL for an empty hostname, one with inner whitespace, or an IPv4/IPv6
            // literal. The 512 limit matches hostname, so LOWER(TRIM(hostname)) always fits.
            migrationBuilder.AddColumn<string>(
                name: "normalized_hostname",
                table: "atlas_traceroute_hop_geo",
                type: "character varying(512)",
                maxLength: 512,
                nullable: true);

            // Created before the backfill, so the UPDATE statements below also fill the index as
            // they write.
            migrationBuilder.CreateIndex(
                name: "IX_atlas_traceroute_hop_geo_normalized_hostname",
                table: "atlas_traceroute_hop_geo",
                column: "normalized_hostname");

            // Backfill existing rows:
            //   1. Trim and lower-case every non-empty hostname.
            //   2. Strip trailing dots.
            //   3. NULL candidates that still contain whitespace (a sentence, not a host).
            //   4. NULL candidates that are a literal IPv4 or IPv6 address.
            migrationBuilder.Sql(
"""
UPDATE atlas_traceroute_hop_geo
SET normalized_hostname = LOWER(TRIM(hostname))
WHERE normalized_hostname IS NULL AND hostname IS NOT NULL AND TRIM(hostname) <> '';

UPDATE atlas_traceroute_hop_geo
SET normalized_hostname = RTRIM(normalized_hostname, '.')
WHERE normalized_hostname IS NOT NULL AND normalized_hostname LIKE '%.';

UPDATE atlas_traceroute_hop_geo
SET normalized_hostname = NULL
WHERE normalized_hostname IS NOT NULL AND normalized_hostname ~ '[[:space:]]';

UPDATE atlas_traceroute_hop_geo
SET normalized_hostname = NULL
WHERE normalized_hostname IS NOT NULL
  AND (
       normalized_hostname ~ '^[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}$'
       OR normalized_hostname ~ '^[0-9a-f:]{2,}$'
  );
""");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the index before the column, reversing the order used in Up.
            migrationBuilder.DropIndex(
                name: "IX_atlas_traceroute_hop_geo_normalized_hostname",
                table: "atlas_traceroute_hop_geo");

            // The normalized values are lost here. Running Up again recomputes them from hostname.
            migrationBuilder.DropColumn(
                name: "normalized_hostname",
                table: "atlas_traceroute_hop_geo");
        }
    }
}
