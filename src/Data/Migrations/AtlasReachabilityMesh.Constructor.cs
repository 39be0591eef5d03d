/*
 * Gives the AtlasReachabilityMesh Entity Framework Core migration an empty public parameterless
 * constructor.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NpgsqlTypes;

#nullable disable

namespace AlreLio.Data.Migrations;

public partial class AtlasReachabilityMesh : Migration
{
    /// <summary>
    /// Body is empty, so only the implicit base Migration constructor runs.
    /// </summary>
    public AtlasReachabilityMesh() {}
}
