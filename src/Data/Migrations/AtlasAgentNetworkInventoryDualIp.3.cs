/*
 * Rekeys the AtlasAgentNetworkInventories table from its Id column to AgentId, adds a nullable
 * PublicIp text column and recreates the TrafficInterface index as non-unique. Down mirrors these
 * steps in reverse to restore the earlier key, columns and unique index.
 */
using System;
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
            // The existing primary key covers Id, so it has to be dropped before that column can
            // be removed.
            migrationBuilder.DropPrimaryKey(
                name: "PK_AtlasAgentNetworkInventories",
                table: "AtlasAgentNetworkInventories");

            migrationBuilder.DropIndex(
                name: "IX_AtlasAgentNetworkInventories_TrafficInterface",
                table: "AtlasAgentNetworkInventories");

            migrationBuilder.DropColumn(
                name: "Id",
                table: "AtlasAgentNetworkInventories");

            // Nullable, so existing rows need no value and are left null.
            migrationBuilder.AddColumn<string>(
                name: "PublicIp",
                table: "AtlasAgentNetworkInventories",
                type: "text",
                nullable: true);

            // Existing rows must already hold distinct AgentId values, or this key cannot be
            // created.
            migrationBuilder.AddPrimaryKey(
                name: "PK_AtlasAgentNetworkInventories",
                table: "AtlasAgentNetworkInventories",
                column: "AgentId");

            // Recreated without the unique flag, so several rows may now share a TrafficInterface
            // value.
            migrationBuilder.CreateIndex(
                name: "IX_AtlasAgentNetworkInventories_TrafficInterface",
                table: "AtlasAgentNetworkInventories",
                column: "TrafficInterface");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The AgentId key is removed first so that Id can come back and take its place.
            migrationBuilder.DropPrimaryKey(
                name: "PK_AtlasAgentNetworkInventories",
                table: "AtlasAgentNetworkInventories");

            migrationBuilder.DropIndex(
                name: "IX_AtlasAgentNetworkInventories_TrafficInterface",
                table: "AtlasAgentNetworkInventories");

            // Any stored PublicIp values are lost on rollback.
            migrationBuilder.DropColumn(
                name: "PublicIp",
                table: "AtlasAgentNetworkInventories");

            migrationBuilder.AddColumn<Guid>(
                name: "Id",
                table: "AtlasAgentNetworkInventories",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            migrationBuilder.AddPrimaryKey(
                name: "PK_AtlasAgentNetworkInventories",
                table: "AtlasAgentNetworkInventories",
                column: "Id");

            // Unique again, so rollback expects no two rows to share a TrafficInterface value.
            migrationBuilder.CreateIndex(
                name: "IX_AtlasAgentNetworkInventories_TrafficInterface",
                table: "AtlasAgentNetworkInventories",
                column: "TrafficInterface",
                unique: true);
        }
    }
}
