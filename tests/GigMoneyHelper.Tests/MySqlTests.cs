using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GigMoneyHelper.Web.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GigMoneyHelper.Tests;

/// <summary>
/// The MySQL path of Program.cs, on the MariaDB server that .ci/run starts and names in the
/// PRIRALIX_DB_* settings. The test makes a database of its own and drops it at the end.
/// </summary>
public class MySqlTests
{
    [Fact]
    public async Task TransactionsAreStoredThroughPomelo()
    {
        Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PRIRALIX_DB_USER")),
            "PRIRALIX_DB_USER is not set: run the tests with `bash .ci/run`, which starts MariaDB and sets PRIRALIX_DB_HOST, PRIRALIX_DB_PORT, PRIRALIX_DB_USER and PRIRALIX_DB_PASS.");
        var name = $"gigmoneyhelper_test_{Guid.NewGuid():N}";
        await using var app = TestHost.Start(("PRIRALIX_DB_NAME", name));
        var client = app.CreateClient();
        using var db = app.Services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();
        try
        {
            var posted = await client.PostAsJsonAsync("/api/transactions", new { type = "Tax", amount = 12.5m });
            Assert.Equal(HttpStatusCode.Created, posted.StatusCode);
            var listed = Assert.Single(await client.GetFromJsonAsync<JsonElement[]>("/api/transactions") ?? []);
            Assert.Equal("Tax", listed.GetProperty("type").GetString());
            Assert.Equal(12.5m, listed.GetProperty("amount").GetDecimal());

            Assert.Equal("Pomelo.EntityFrameworkCore.MySql", db.Database.ProviderName);
            Assert.Equal(name, db.Database.GetDbConnection().Database);
        }
        finally
        {
            await db.Database.EnsureDeletedAsync();
        }
    }
}
