using AlreLio.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace AlreLio.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AlreLioDbContext))]
    [Migration("20260609152701_AtlasTracerouteHopGeo")]
    public partial class AtlasTracerouteHopGeo : Migration
    {
    }
}
