using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace AlreLio.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(AlreLioDbContext))]
[Migration("20260612080745_AddTaskExecuteAfterUtc")]
public partial class AddTaskExecuteAfterUtc : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable with no default, so existing task rows get null and the add needs no backfill.
        migrationBuilder.AddColumn<DateTime>(
            name: "execute_after",
            table: "task",
            type: "timestamp with time zone",
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards every stored value.
        migrationBuilder.DropColumn(
            name: "execute_after",
            table: "task");
    }
}
