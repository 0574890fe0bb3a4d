/*
 * Checks that engine start creates and fully migrates the database named by
 * Hydra-DbConnectionString. A second check ensures a migration that collides with an existing
 * table throws to its caller.
 */
using HydraShared.Entities;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace WorkerEngine.Tests;

public class DatabaseStartTests
{
    [Fact]
    public async Task StartMigratesEveryTableFromTheConnectionStringSetting()
    {
        await TestEngine.StartAsync();

        // Start leaves hydratest.db in the sql folder, and a second context finds no migration
        // still pending.
        Assert.True(File.Exists(Path.Combine(TestEngine.Folder, "sql", "hydratest.db")));
        using var dbc = new RepositoryContext();
        await dbc.InitializeAsync(TestEngine.Configuration["Hydra-DbConnectionString"], TestEngine.Logger);
        Assert.Empty(await dbc.Database.GetPendingMigrationsAsync());
        // The tables answer (other tests may already have filled them).
        Assert.True(await dbc.HostPools.CountAsync() >= 0);
        Assert.True(await dbc.UserSessions.CountAsync() >= 0);
    }

    [Fact]
    public async Task FailedMigrationIsRaisedToTheStart()
    {
        await TestEngine.StartAsync();
        // A new catalog each run, so the conflicting table exists only in this database.
        var sql = $"Data Source=tcp:sql.local,1433;Initial Catalog=Conflict{Guid.NewGuid():N};User Id=hydra;Password=Hydra-Test-1;";
        using (var dbc = new RepositoryContext())
        {
            await dbc.InitializeAsync(sql, TestEngine.Logger);
            await dbc.Database.ExecuteSqlRawAsync("CREATE TABLE Scenes (Id int)"); // a table the migration creates
        }
        using var migrating = new RepositoryContext();
        // The migration hits the existing Scenes table and its exception must reach the caller.
        await Assert.ThrowsAnyAsync<Exception>(() => migrating.InitializeAsync(sql, TestEngine.Logger, true));
    }
}
