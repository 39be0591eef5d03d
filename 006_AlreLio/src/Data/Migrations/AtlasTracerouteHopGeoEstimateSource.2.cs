using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace AlreLio.Data.Migrations
{
    public partial class AtlasTracerouteHopGeoEstimateSource : Migration
    {
    }
}
