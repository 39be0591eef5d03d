using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using AlreLio.Shared.Enums;

#nullable disable

namespace AlreLio.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AlreLioDbContext))]
    [Migration("20260730194019_CloudHostProvisionStatus")]
    public partial class CloudHostProvisionStatus : Migration
    {
    }
}
