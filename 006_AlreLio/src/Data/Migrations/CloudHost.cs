using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace AlreLio.Data.Migrations
{
    /// <inheritdoc />
    public partial class CloudHost : Migration
    {
    }
}
