/*
 * Moves certificate policy grants from being keyed by agent to being keyed by agent group, in an
 * EF Core migration. Up empties the grant table and drops the agent foreign key, the unique index
 * and the column, in that order. It then adds a required id_agent_group column, a unique index on
 * it with the policy, and a cascading key to agent_group. Down mirrors these steps back to agent,
 * so index and key names must match between the two methods.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace AlreLio.Data.Migrations
{
    public partial class PolicyGrantAgentGroup : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Cannot backfill agent → agent-group, so the table is wiped before the re-key.
            migrationBuilder.Sql("DELETE FROM certificate_policy_grant;");

            // The key and index both depend on id_agent, so they must go before the column itself
            // can be dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_certificate_policy_grant_agent_id_agent",
                table: "certificate_policy_grant");

            migrationBuilder.DropIndex(
                name: "IX_certificate_policy_grant_id_agent_id_certificate_policy",
                table: "certificate_policy_grant");

            migrationBuilder.DropColumn(
                name: "id_agent",
                table: "certificate_policy_grant");

            // A required column with no default only works because the table was emptied first, so
            // no existing row needs a value.
            migrationBuilder.AddColumn<Guid>(
                name: "id_agent_group",
                table: "certificate_policy_grant",
                type: "uuid",
                nullable: false);

            // Allows at most one grant per group per policy, so a duplicate pair fails on insert;
            // Down drops the index by this exact name.
            migrationBuilder.CreateIndex(
                name: "IX_certificate_policy_grant_id_agent_group_id_certificate_poli~",
                table: "certificate_policy_grant",
                columns: new[] { "id_agent_group", "id_certificate_policy" },
                unique: true);

            // Deleting an agent_group row also deletes all of its grants.
            migrationBuilder.AddForeignKey(
                name: "FK_certificate_policy_grant_agent_group_id_agent_group",
                table: "certificate_policy_grant",
                column: "id_agent_group",
                principalTable: "agent_group",
                principalColumn: "id",
                onDelete: ReferentialAction.Cascade);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Cannot map an agent group back to a single agent, so grants are wiped again.
            migrationBuilder.Sql("DELETE FROM certificate_policy_grant;");

            migrationBuilder.DropForeignKey(
                name: "FK_certificate_policy_grant_agent_group_id_agent_group",
                table: "certificate_policy_grant");

            migrationBuilder.DropIndex(
                name: "IX_certificate_policy_grant_id_agent_group_id_certificate_poli~",
                table: "certificate_policy_grant");

            migrationBuilder.DropColumn(
                name: "id_agent_group",
                table: "certificate_policy_grant");

            // As in Up, the table is already empty, so the required column can be added without a
            // default.
            migrationBuilder.AddColumn<Guid>(
                name: "id_agent",
                table: "certificate_policy_grant",
                type: "uuid",
                nullable: false);

            migrationBuilder.CreateIndex(
                name: "IX_certificate_policy_grant_id_agent_id_certificate_policy",
                table: "certificate_policy_grant",
                columns: new[] { "id_agent", "id_certificate_policy" },
                unique: true);

            // Restores the cascade, so deleting an agent again removes its grants.
            migrationBuilder.AddForeignKey(
                name: "FK_certificate_policy_grant_agent_id_agent",
                table: "certificate_policy_grant",
                column: "id_agent",
                principalTable: "agent",
                principalColumn: "id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
