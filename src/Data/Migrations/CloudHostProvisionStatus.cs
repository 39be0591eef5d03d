/*
 * Adds five provisioning columns to the cloud_host table and removes them again on rollback. Up
 * and Down mirror each other, so Down must drop exactly the columns Up adds for the schema to
 * return to its prior shape.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace AlreLio.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AlreLioDbContext))]
    [Migration("20260730194019_CloudHostProvisionStatus")]
    public partial class CloudHostProvisionStatus : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows already in the table need no value and simply hold null after the
            // upgrade.
            migrationBuilder.AddColumn<Guid>(
                name: "id_provisioning_alrelio_task",
                table: "cloud_host",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "provision_error",
                table: "cloud_host",
                type: "text",
                nullable: true);

            // The database rejects values longer than 64 characters.
            migrationBuilder.AddColumn<string>(
                name: "provision_playbook_id",
                table: "cloud_host",
                type: "character varying(64)",
                maxLength: 64,
                nullable: true);

            // Non-nullable, so existing rows need a value: the default 1 is written into every
            // existing row and used for inserts that omit it. A byte maps to smallint because
            // PostgreSQL has no one-byte integer type.
            migrationBuilder.AddColumn<byte>(
                name: "provision_status",
                table: "cloud_host",
                type: "smallint",
                nullable: false,
                defaultValue: (byte)1);

            migrationBuilder.AddColumn<DateTime>(
                name: "provisioned_at_utc",
                table: "cloud_host",
                type: "timestamp with time zone",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards the stored data, so rolling back and re-running Up leaves nulls
            // and status 1 rather than the earlier values.
            migrationBuilder.DropColumn(
                name: "id_provisioning_alrelio_task",
                table: "cloud_host");

            migrationBuilder.DropColumn(
                name: "provision_error",
                table: "cloud_host");

            migrationBuilder.DropColumn(
                name: "provision_playbook_id",
                table: "cloud_host");

            migrationBuilder.DropColumn(
                name: "provision_status",
                table: "cloud_host");

            migrationBuilder.DropColumn(
                name: "provisioned_at_utc",
                table: "cloud_host");
        }
    }
}
