/*
 * Ties this EF Core migration to AlreLioDbContext under a timestamped id, which the migrations
 * tooling uses to find and order it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace AlreLio.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AlreLioDbContext))]
    [Migration("20260611175014_AddAtlasRipeMeasurementRequestedProbeId")]
    public partial class AddAtlasRipeMeasurementRequestedProbeId : Migration
    {
        /// <summary>
        /// EF Core creates migrations through a public parameterless constructor, so this one must
        /// stay.
        /// </summary>
        public AddAtlasRipeMeasurementRequestedProbeId()
        {
        }
    }
}
