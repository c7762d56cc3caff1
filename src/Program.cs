/*
 * Configures and runs an ASP.NET Core host that serves a server-side Blazor UI, Razor pages and a
 * small JSON API over deposits, transactions and type percent rules. The database provider is
 * chosen once at startup: MySQL when a database user is configured, otherwise a SQLite file under
 * App_Data. A singleton DbContext factory backs a scoped AppDbContext, which each minimal API
 * handler receives by injection. Tables are created before any endpoint is mapped, and each of the
 * three resources gets a list, a create and a delete-by-id route.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using GigMoneyHelper.Web.Data;
using GigMoneyHelper.Web.Models;

public class Program
{
    static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // Ensure logs go to console and set minimum level to Information
        builder.Logging.ClearProviders();
        builder.Logging.AddConsole();
        builder.Logging.SetMinimumLevel(LogLevel.Information);

    // The base address comes from the NavigationManager in the same scope, so relative request
    // URIs resolve against the app's own base URI.
    builder.Services.AddScoped(sp => new HttpClient { BaseAddress = new Uri(sp.GetRequiredService<NavigationManager>().BaseUri) });

    // Build MySQL connection string from environment variables with safe defaults
    var dbHost = builder.Configuration["PRIRALIX_DB_HOST"] ?? Environment.GetEnvironmentVariable("PRIRALIX_DB_HOST") ?? "localhost";
    // Each setting is read from configuration first, then from the raw environment variable, then
    // from the literal default.
    var dbPort = builder.Configuration["PRIRALIX_DB_PORT"] ?? Environment.GetEnvironmentVariable("PRIRALIX_DB_PORT") ?? "3306";
    var dbName = builder.Configuration["PRIRALIX_DB_NAME"] ?? Environment.GetEnvironmentVariable("PRIRALIX_DB_NAME") ?? "priralix_gigdb";
    // User and password default to empty. An empty or whitespace-only user is what later switches
    // the app to SQLite.
    var dbUser = builder.Configuration["PRIRALIX_DB_USER"] ?? Environment.GetEnvironmentVariable("PRIRALIX_DB_USER") ?? string.Empty;
    var dbPass = builder.Configuration["PRIRALIX_DB_PASS"] ?? Environment.GetEnvironmentVariable("PRIRALIX_DB_PASS") ?? string.Empty;

    // If the DB user is missing we'll avoid using MySQL provider
    var connMySql = $"Server={dbHost};Port={dbPort};Database={dbName};User={dbUser};Password={dbPass};";

    // detect if MySQL credentials are present
    var haveMySqlCreds = !string.IsNullOrWhiteSpace(dbUser);

    // Ensure local sqlite directory exists for fallback
    var appDataDir = Path.Combine(builder.Environment.ContentRootPath, "App_Data");
    // CreateDirectory does nothing if the folder already exists. It runs even when MySQL ends up
    // being used.
    Directory.CreateDirectory(appDataDir);
    var sqlitePath = Path.Combine(appDataDir, "gigmoneyhelper.db");
    var sqliteConn = $"Data Source={sqlitePath}";

    // Configure DbContext factory. Prefer MySQL when creds available, otherwise fallback to SQLite.
    builder.Services.AddDbContextFactory<AppDbContext>(options =>
    {
        // The captured flag is fixed before the host is built, so the provider cannot change while
        // the app runs.
        if (haveMySqlCreds)
        {
            try
            {
                // AutoDetect connects to the server to read its version, so an unreachable server
                // or bad credentials throw here and land in the catch below.
                options.UseMySql(connMySql, ServerVersion.AutoDetect(connMySql));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Warning: ServerVersion.AutoDetect failed: {ex.Message}. Falling back to MySQL 8.0.29 server version.");
                // The pinned version only tells the provider which SQL dialect to generate; it
                // does not check that the server can be reached.
                options.UseMySql(connMySql, new MySqlServerVersion(new Version(8, 0, 29)));
            }
        }
        else
        {
            Console.WriteLine("Info: MySQL credentials missing. Using SQLite database at " + sqlitePath + " instead.");
            options.UseSqlite(sqliteConn);
        }
    }, ServiceLifetime.Singleton);
    // Every scope, whether an HTTP request or a Blazor circuit, gets its own context from the
    // factory, and the context is disposed with that scope.
    builder.Services.AddScoped(sp => sp.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext());

    // Add services
    builder.Services.AddRazorPages();
    builder.Services.AddServerSideBlazor().AddCircuitOptions(o =>
    {
        // Up to 100 disconnected circuits are kept for 5 minutes so that reconnecting clients can
        // resume. JS interop calls wait 1000 seconds before timing out.
        o.DisconnectedCircuitMaxRetained = 100;
        o.DisconnectedCircuitRetentionPeriod = TimeSpan.FromMinutes(5);
        o.JSInteropDefaultCallTimeout = TimeSpan.FromSeconds(1000);
    });
    // add API support and Swagger
    builder.Services.AddEndpointsApiExplorer();
    builder.Services.AddSwaggerGen();

    var app = builder.Build();

    // Ensure the database and tables are created on startup (useful if DB DDL wasn't applied)
    using (var scope = app.Services.CreateScope())
    {
        // AppDbContext is registered as scoped, so startup creates its own scope to resolve it.
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        try
        {
            // EnsureCreated builds the database and tables from the model only when the database
            // is missing or empty. An existing schema is left as is, so later model changes are
            // not applied to it.
            db.Database.EnsureCreated();
        }
        catch (Exception ex)
        {
            // Startup continues after a failure here, so database errors show up later, when the
            // endpoints are called.
            app.Logger.LogWarning(ex, "DB init failed. Continuing without DB initialization.");
        }
    }

    // Enable DeveloperExceptionPage and Swagger UI in development for easier debugging
    if (app.Environment.IsDevelopment())
    {
        app.UseDeveloperExceptionPage();
        app.UseSwagger();
        app.UseSwaggerUI();
    }

    // Enable serving static files (wwwroot)
    app.UseStaticFiles();

    // Configure middleware
    app.MapBlazorHub();
    app.MapRazorPages();
    // Unmatched routes fall back to the _Host page so that Blazor handles client routes. The
    // explicit /api routes below take precedence over this fallback.
    app.MapFallbackToPage("/_Host");

    // API endpoints for deposits (basic)
    app.MapGet("/api/deposits", async (AppDbContext db) =>
    {
        var logger = app.Logger;
        logger.LogInformation("GET /api/deposits called");
        // Results are ordered newest first by Date. An empty table returns an empty JSON array.
        var list = await db.Deposits.OrderByDescending(d => d.Date).ToListAsync();
        logger.LogInformation("GET /api/deposits returning {Count} items", list?.Count ?? 0);
        return Results.Ok(list);
    });

    app.MapPost("/api/deposits", async (DepositEntry dto, AppDbContext db) =>
    {
        var logger = app.Logger;
        logger.LogInformation("POST /api/deposits received payload: {@dto}", dto);
        // A missing Date binds to DateTime's default and is replaced with the current UTC time.
        // Any supplied Date is stored as given.
        dto.Date = dto.Date == default ? DateTime.UtcNow : dto.Date;
        db.Deposits.Add(dto);
        try
        {
            await db.SaveChangesAsync();
            logger.LogInformation("Deposit saved with id {Id}", dto.Id);
            // The Location header and body use dto.Id as it stands after the save.
            return Results.Created($"/api/deposits/{dto.Id}", dto);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error saving deposit");
            // The exception message goes to the caller in the problem body, with status 500.
            return Results.Problem(ex.Message, statusCode: 500);
        }
    });

    app.MapDelete("/api/deposits/{id}", async (long id, AppDbContext db) =>
    {
        var logger = app.Logger;
        logger.LogInformation("DELETE /api/deposits/{Id} called", id);
        // FindAsync looks up the primary key, returning a tracked entity without a query if one is
        // present, and returns null when no row matches.
        var d = await db.Deposits.FindAsync(id);
        if (d == null)
        {
            logger.LogWarning("DELETE /api/deposits/{Id} not found", id);
            return Results.NotFound();
        }
        db.Deposits.Remove(d);
        // Unlike the POST handlers, this save has no try/catch, so a failure propagates to the
        // exception middleware.
        await db.SaveChangesAsync();
        logger.LogInformation("Deleted deposit {Id}", id);
        return Results.NoContent();
    });

    // API endpoints for transactions
    app.MapGet("/api/transactions", async (AppDbContext db) =>
    {
        var logger = app.Logger;
        logger.LogInformation("GET /api/transactions called");
        // Ordered newest first by Date, the same as deposits.
        var list = await db.Transactions.OrderByDescending(t => t.Date).ToListAsync();
        logger.LogInformation("GET /api/transactions returning {Count} items", list?.Count ?? 0);
        return Results.Ok(list);
    });

    app.MapPost("/api/transactions", async (TransactionEntry dto, AppDbContext db) =>
    {
        var logger = app.Logger;
        logger.LogInformation("POST /api/transactions received payload: {@dto}", dto);
        // The same default-Date rule as deposits: an unset Date becomes the current UTC time.
        dto.Date = dto.Date == default ? DateTime.UtcNow : dto.Date;
        db.Transactions.Add(dto);
        try
        {
            await db.SaveChangesAsync();
            logger.LogInformation("Transaction saved with id {Id}", dto.Id);
            return Results.Created($"/api/transactions/{dto.Id}", dto);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error saving transaction");
            return Results.Problem(ex.Message, statusCode: 500);
        }
    });

    app.MapDelete("/api/transactions/{id}", async (long id, AppDbContext db) =>
    {
        var logger = app.Logger;
        logger.LogInformation("DELETE /api/transactions/{Id} called", id);
        // A missing id gives 404. A found row is removed and saved without a try/catch.
        var t = await db.Transactions.FindAsync(id);
        if (t == null)
        {
            logger.LogWarning("DELETE /api/transactions/{Id} not found", id);
            return Results.NotFound();
        }
        db.Transactions.Remove(t);
        await db.SaveChangesAsync();
        logger.LogInformation("Deleted transaction {Id}", id);
        return Results.NoContent();
    });

    // API endpoints for types (percent rules)
    app.MapGet("/api/types", async (AppDbContext db) =>
    {
        var logger = app.Logger;
        logger.LogInformation("GET /api/types called");
        // Type rules are listed in ascending order of Type, not by date.
        var list = await db.TypePercents.OrderBy(t => t.Type).ToListAsync();
        logger.LogInformation("GET /api/types returning {Count} items", list?.Count ?? 0);
        return Results.Ok(list);
    });

    app.MapPost("/api/types", async (TypePercent dto, AppDbContext db) =>
    {
        var logger = app.Logger;
        logger.LogInformation("POST /api/types received payload: {@dto}", dto);
        // Date is filled in the same way as the other POST handlers, so each rule records when it
        // was created unless the caller supplies a Date.
        dto.Date = dto.Date == default ? DateTime.UtcNow : dto.Date;
        db.TypePercents.Add(dto);
        try
        {
            await db.SaveChangesAsync();
            logger.LogInformation("TypePercent saved with id {Id}", dto.Id);
            return Results.Created($"/api/types/{dto.Id}", dto);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error saving type percent");
            return Results.Problem(ex.Message, statusCode: 500);
        }
    });

    app.MapDelete("/api/types/{id}", async (long id, AppDbContext db) =>
    {
        var logger = app.Logger;
        logger.LogInformation("DELETE /api/types/{Id} called", id);
        // The same lookup-then-remove flow as the other delete routes: 404 when absent, 204 after
        // a successful save.
        var tp = await db.TypePercents.FindAsync(id);
        if (tp == null)
        {
            logger.LogWarning("DELETE /api/types/{Id} not found", id);
            return Results.NotFound();
        }
        db.TypePercents.Remove(tp);
        await db.SaveChangesAsync();
        logger.LogInformation("Deleted type percent {Id}", id);
        return Results.NoContent();
    });

    // Map controllers
    app.MapControllers();

    // Run blocks the main thread until the host shuts down.
    app.Run();
    }
}
