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
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
