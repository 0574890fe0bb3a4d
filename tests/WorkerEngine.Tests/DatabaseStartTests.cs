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

        Assert.True(File.Exists(Path.Combine(TestEngine.Folder, "sql", "hydratest.db")));
        using var dbc = new RepositoryContext();
        await dbc.InitializeAsync(TestEngine.Configuration["Hydra-DbConnectionString"], TestEngine.Logger);
        Assert.Empty(await dbc.Database.GetPendingMigrationsAsync());
        Assert.Equal(0, await dbc.HostPools.CountAsync());
        Assert.Equal(0, await dbc.UserSessions.CountAsync());
    }
}
