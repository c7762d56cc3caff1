/*
 * Runs the real app on a fresh SQLite database for each test through TestHost.OnSqlite and talks
 * to it over HTTP. One theory posts, lists and deletes each of the three API resources. The other
 * tests check that pages and the not-found text come inside the layout with their scripts, and
 * that Swagger lists every route.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GigMoneyHelper.Web.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GigMoneyHelper.Tests;

public class HostTests
{
    /// <summary>
    /// Each row gives the route, a JSON body without a date, the property the list must echo and
    /// its value; percent is read back through GetDecimal too.
    /// </summary>
    [Theory]
    [InlineData("/api/deposits", """{"deposit": 250}""", "deposit", 250)]
    [InlineData("/api/transactions", """{"type": "Tax", "amount": 40}""", "amount", 40)]
    [InlineData("/api/types", """{"type": "Tax", "percent": 25}""", "percent", 25)]
    public async Task EachResourceIsPostedListedAndDeletedOnce(string route, string body, string field, decimal value)
    {
        await using var app = TestHost.OnSqlite();
        var client = app.CreateClient();

        var posted = await client.PostAsync(route, new StringContent(body, System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.Created, posted.StatusCode);
        // The id comes from the Created response body and is the only handle used for the later
        // deletes.
        var id = (await posted.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt64();

        // Single holds because the database is new for this test; a null body turns into an empty
        // array, so the assertion fails instead of throwing.
        var listed = Assert.Single(await client.GetFromJsonAsync<JsonElement[]>(route) ?? []);
        Assert.Equal(id, listed.GetProperty("id").GetInt64());
        Assert.Equal(value, listed.GetProperty(field).GetDecimal());
        // No body sends a date, so a non-default one shows the server filled it in.
        Assert.NotEqual(default, listed.GetProperty("date").GetDateTime());

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{route}/{id}")).StatusCode);
        // A second delete of the same id must give 404, so a row is removed only once.
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"{route}/{id}")).StatusCode);
    }

    [Fact]
    public async Task PagesRenderInsideTheLayout()
    {
        await using var app = TestHost.OnSqlite();
        var client = app.CreateClient();

        var home = await client.GetStringAsync("/");
        Assert.Contains("<h1 class=\"mb-4\">Dashboard</h1>", home);
        Assert.Contains("href=\"transactions\"", home);
        Assert.Contains("href=\"types\"", home);
        Assert.Contains("_framework/blazor.server.js", home);
        Assert.Contains("js/pages.js", home);

        // GetStringAsync throws on a failed status, so an unknown path must answer with success,
        // the not-found text and the layout's links.
        var unknown = await client.GetStringAsync("/no/such/page");
        Assert.Contains("Sorry, there's nothing at this address.", unknown);
        Assert.Contains("href=\"types\"", unknown);

        using var db = app.Services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();
        // OnSqlite blanks PRIRALIX_DB_USER, and this confirms Program then chose the SQLite
        // provider.
        Assert.Equal("Microsoft.EntityFrameworkCore.Sqlite", db.Database.ProviderName);
    }

    [Fact]
    public async Task SwaggerListsTheApiInDevelopment()
    {
        await using var app = TestHost.OnSqlite();
        var paths = (await app.CreateClient().GetFromJsonAsync<JsonElement>("/swagger/v1/swagger.json")).GetProperty("paths");
        // The path doubles as the failure message, naming the missing route.
        foreach (var path in new[] { "/api/deposits", "/api/transactions", "/api/types" })
            Assert.True(paths.TryGetProperty(path, out _), path);
    }
}
