/*
 * Adds two nullable text columns to atlas_agent_network_inventory and fills the egress one from
 * the existing primary_public_ipv4 value, while Down removes both. Up must add the columns before
 * running its SQL, because the update writes to one of them.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace AlreLio.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AlreLioDbContext))]
    [Migration("20260610155249_AtlasAgentNetworkInventoryDualIp")]
    public partial class AtlasAgentNetworkInventoryDualIp : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows get null here, since no default value is given.
            migrationBuilder.AddColumn<string>(
                name: "primary_interface_ipv4",
                table: "atlas_agent_network_inventory",
                type: "character varying(45)",
                maxLength: 45,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "public_egress_ipv4",
                table: "atlas_agent_network_inventory",
                type: "character varying(45)",
                maxLength: 45,
                nullable: true);

            // Copies only where the new column is still null and a source value exists, so rows
            // without primary_public_ipv4 stay null; the source column is left unchanged.
            migrationBuilder.Sql("UPDATE atlas_agent_network_inventory\n" +
                "SET public_egress_ipv4 = primary_public_ipv4\n" +
                "WHERE public_egress_ipv4 IS NULL\n" +
                "  AND primary_public_ipv4 IS NOT NULL;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards any backfilled values. primary_public_ipv4 still keeps
            // its data.
            migrationBuilder.DropColumn(
                name: "primary_interface_ipv4",
                table: "atlas_agent_network_inventory");

            migrationBuilder.DropColumn(
                name: "public_egress_ipv4",
                table: "atlas_agent_network_inventory");
        }
    }
}
