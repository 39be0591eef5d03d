using AlreLio.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace AlreLio.Tests.Data;

/// <summary>The start builds the schema of the newest model on an empty database, once.</summary>
public sealed class SchemaTests(AlreLioHostFactory factory) : IClassFixture<AlreLioHostFactory>
{
    private async Task<List<string>> QueryAsync(string sql)
    {
        await using var connection = new NpgsqlConnection(factory.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<string>();
        while (await reader.ReadAsync())
        {
            rows.Add(reader.GetString(0));
        }

        return rows;
    }

    [Fact]
    public async Task The_start_creates_every_table_and_column_of_the_model_and_a_second_start_applies_nothing()
    {
        _ = factory.Services;
        await using var db = await factory.Services.GetRequiredService<IDbContextFactory<AlreLioDbContext>>().CreateDbContextAsync();
        var expected = db.Model.GetEntityTypes()
            .Where(e => e.GetTableName() is not null && e.GetViewName() is null)
            .SelectMany(e =>
            {
                var table = StoreObjectIdentifier.Table(e.GetTableName()!, e.GetSchema());
                return e.GetProperties().Select(p => $"{table.Name}.{p.GetColumnName(table)}");
            })
            .ToHashSet();

        var existing = (await QueryAsync(
            "SELECT table_name || '.' || column_name FROM information_schema.columns WHERE table_schema = 'public'")).ToHashSet();

        Assert.Contains("kmc_audit_log.tenant_id", expected);
        Assert.Empty(expected.Except(existing));
        var applied = await QueryAsync("SELECT \"MigrationId\" FROM \"__EFMigrationsHistory\"");
        Assert.Equal(db.Database.GetMigrations().Order(StringComparer.Ordinal), applied.Order(StringComparer.Ordinal));

        using (var second = factory.WithWebHostBuilder(_ => { }))
        {
            _ = second.Services;
        }

        Assert.Equal(applied.Count, (await QueryAsync("SELECT \"MigrationId\" FROM \"__EFMigrationsHistory\"")).Count);
    }
}
