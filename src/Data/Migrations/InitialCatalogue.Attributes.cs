using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace AlreLio.Data.Migrations;

[DbContext(typeof(AlreLioDbContext))]
[Migration("20260602103328_InitialCatalogue")]
public partial class InitialCatalogue : Migration
{
}
