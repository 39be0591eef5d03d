#pragma warning disable SA1600 // Code element must be documented
#pragma warning disable SA1300 // Element should begin with upper-case letter

using AlreLio.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace AlreLio.Data.Migrations
{
    [DbContext(typeof(AlreLioDbContext))]
    [Migration("20260609174046_AtlasGeoReferenceRequireHostnameIpv4")]
    public partial class AtlasGeoReferenceRequireHostnameIpv4 : Migration
    {
    }
}
