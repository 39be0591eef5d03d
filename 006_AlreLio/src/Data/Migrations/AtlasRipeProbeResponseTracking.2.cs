using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace AlreLio.Data.Migrations
{
    /// <inheritdoc />
    public partial class AtlasRipeProbeResponseTracking : Migration
    {
    }
}
