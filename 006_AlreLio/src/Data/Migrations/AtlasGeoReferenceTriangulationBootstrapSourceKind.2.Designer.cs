using AlreLio.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace AlreLio.Data.Migrations
{
    [DbContext(typeof(AlreLioDbContext))]
    [Migration("20260609173112_AtlasGeoReferenceTriangulationBootstrapSourceKind")]
    public partial class AtlasGeoReferenceTriangulationBootstrapSourceKind : Migration
    {
    }
}
