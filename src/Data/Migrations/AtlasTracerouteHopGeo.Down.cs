/*
 * Rolls back this migration by dropping the atlas_traceroute_hop_geo table and the cache table's
 * hostname column.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace AlreLio.Data.Migrations
{
    public partial class AtlasTracerouteHopGeo : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable("atlas_traceroute_hop_geo");
            // The column name comes first, then the table it is dropped from.
            migrationBuilder.DropColumn("hostname", "atlas_asn_enrichment_cache");
        }
    }
}
