using Bunit;
using GigMoneyHelper.Web.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GigMoneyHelper.Tests;

/// <summary>
/// Every test gets a database of its own in a new folder, never App_Data of the README's start.
/// </summary>
static class TestHost
{
    /// <summary>
    /// The real Program, with its content root (and so its SQLite file) in a new folder and the
    /// given settings on top of the environment.
    /// </summary>
    public static WebApplicationFactory<Program> Start(params (string Key, string Value)[] settings) =>
        new WebApplicationFactory<Program>().WithWebHostBuilder(host =>
        {
            host.UseContentRoot(NewFolder());
            foreach (var (key, value) in settings) host.UseSetting(key, value);
        });

    /// <summary>
    /// On SQLite even where .ci/run has set PRIRALIX_DB_USER for the MariaDB test.
    /// </summary>
    public static WebApplicationFactory<Program> OnSqlite() => Start(("PRIRALIX_DB_USER", ""));

    /// <summary>
    /// For bUnit: the factory that the pages inject, registered as Program.cs registers it.
    /// </summary>
    public static IDbContextFactory<AppDbContext> AddDatabase(this BunitContext context)
    {
        var file = Path.Combine(NewFolder(), "test.db");
        context.Services.AddDbContextFactory<AppDbContext>(o => o.UseSqlite($"Data Source={file}"), ServiceLifetime.Singleton);
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        var factory = context.Services.GetRequiredService<IDbContextFactory<AppDbContext>>();
        using var db = factory.CreateDbContext();
        db.Database.EnsureCreated();
        return factory;
    }

    /// <summary>
    /// The setup scripts that the page called by name are all defined in wwwroot/js/pages.js.
    /// </summary>
    public static void AssertScriptsDefined(this BunitContext context)
    {
        var script = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "pages.js"));
        Assert.NotEmpty(context.JSInterop.Invocations);
        foreach (var call in context.JSInterop.Invocations)
            Assert.Contains($"window.{call.Identifier} = ", script);
    }

    static string NewFolder() => Directory.CreateTempSubdirectory("gigmoneyhelper-test-").FullName;
}
