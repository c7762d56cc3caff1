using GigMoneyHelper.Web.Models;
using Microsoft.EntityFrameworkCore;

namespace GigMoneyHelper.Web.Data;

/// <summary>
/// The one database of the app: deposits, income entries and the categories with their
/// percentage. The same model runs on SQLite and on MySQL.
/// </summary>
public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
    {
    }

    public DbSet<DepositEntry> Deposits => Set<DepositEntry>();
    public DbSet<TransactionEntry> Transactions => Set<TransactionEntry>();
    public DbSet<TypePercent> TypePercents => Set<TypePercent>();
}
