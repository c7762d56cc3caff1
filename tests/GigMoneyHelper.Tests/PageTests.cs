/*
 * Renders each page with bUnit on a new SQLite database from AddDatabase and seeds rows through
 * the same factory the pages inject. It then calls their [JSInvokable] methods as the browser
 * script would. Each test checks both the markup and the stored rows, reading the rows through a
 * fresh context. Each test ends with AssertScriptsDefined, which needs the JS calls logged under
 * Loose interop mode to name functions in pages.js.
 */
using Bunit;
using GigMoneyHelper.Web.Models;
using GigMoneyHelper.Web.Pages;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace GigMoneyHelper.Tests;

/// <summary>
/// The pages driven through their [JSInvokable] methods, called as wwwroot/js/pages.js calls them.
/// </summary>
public class PageTests : BunitContext
{
    /// <summary>
    /// The year follows the clock so the seeded dates land inside or outside the dashboard's
    /// default range in any year; the 999 deposit on the last day of last year is left out of every
    /// total.
    /// </summary>
    static readonly int Year = DateTime.Now.Year;

    [Fact]
    public async Task DashboardTotalsTheRangeAndChecksTheBalance()
    {
        var factory = this.AddDatabase();
        using (var db = factory.CreateDbContext())
        {
            db.Deposits.AddRange(
                new DepositEntry { Date = new DateTime(Year, 5, 1), Deposit = 4000m },
                new DepositEntry { Date = new DateTime(Year - 1, 12, 31), Deposit = 999m });
            db.Transactions.Add(new TransactionEntry { Date = new DateTime(Year, 3, 1), Type = "Tax", Amount = 600m });
            db.TypePercents.AddRange(
                new TypePercent { Date = new DateTime(Year, 1, 1), Type = "Tax", Percent = 25 },
                new TypePercent { Date = new DateTime(Year, 1, 1), Type = "Unused", Percent = 0 });
            db.SaveChanges();
        }
        var page = Render<GigMoneyHelper.Web.Pages.Index>();
        string[] Cards() => page.FindAll("h3").Select(h => h.TextContent).ToArray();
        string[] OwedRow() => page.FindAll("tbody td").Select(td => td.TextContent).ToArray();

        // 4000 is the deposit in range and 600 the Tax payment. 3400 is 4000 less 600, and 3000 is
        // 4000 less the 1000 Tax share.
        Assert.Equal(["$4000.00", "$600.00", "$3400.00", "$3000.00"], Cards());
        // 25% of 4000 gives a 1000 share, less 600 paid leaves 400 owed; the 0% Unused type adds
        // no cells, so the body holds exactly these four.
        Assert.Equal(["Tax", "$1000.00", "$600.00", "$400.00"], OwedRow());

        // The payment falls before the new start, so all of the share is owed again.
        await page.InvokeAsync(() => page.Instance.OnStartDateChanged($"{Year}-04-01"));
        // Moving the start to April drops the March payment, so paid is 0 and the remainder is
        // 4000, while the 3000 after shares does not change.
        Assert.Equal(["$4000.00", "$0.00", "$4000.00", "$3000.00"], Cards());
        Assert.Equal(["Tax", "$1000.00", "$0.00", "$1000.00"], OwedRow());

        // 3900 against the 4000 now shown gives a discrepancy of -100.
        await page.InvokeAsync(() => page.Instance.CheckBalanceWithValue(3900m));
        Assert.Equal("Discrepancy: $-100.00", page.Find(".alert-danger").TextContent);
        await page.InvokeAsync(() => page.Instance.CheckBalanceWithValue(0m));
        // A value of 0 leaves no alert of any kind.
        Assert.Empty(page.FindAll(".alert"));
        this.AssertScriptsDefined();
    }

    [Fact]
    public async Task TransactionsAreAddedEditedAndDeleted()
    {
        var factory = this.AddDatabase();
        using (var db = factory.CreateDbContext())
        {
            db.TypePercents.AddRange(new TypePercent { Type = "Tax", Percent = 25 }, new TypePercent { Type = "Gas", Percent = 5 });
            db.SaveChanges();
        }
        var page = Render<Transactions>();

        // An empty amount field arrives as 0.
        await page.InvokeAsync(() => page.Instance.OnAddTransactionClicked("Tax", 0m));
        // The zero amount is refused with a message and nothing is saved.
        Assert.Equal("Select a type and provide an amount.", page.Find(".text-danger").TextContent);
        // A type name padded with spaces is accepted, and the total badge shows the one 12.50
        // entry.
        await page.InvokeAsync(() => page.Instance.OnAddTransactionClicked(" Tax ", 12.5m));
        Assert.Empty(page.FindAll(".text-danger"));
        Assert.Equal("Total: $12.50", page.Find("h2 .badge").TextContent);

        // A new context reads what was actually stored, not what the page holds in memory.
        var added = factory.CreateDbContext().Transactions.Single();
        var id = added.Id;
        await page.InvokeAsync(() => page.Instance.EditTransaction(id, "Tax"));
        // Editing opens the modal, whose save button appears only while it is shown.
        Assert.Single(page.FindAll("#transactionModalSave"));
        await page.InvokeAsync(() => page.Instance.SaveTransactionEditFromModal("", "2024-03-05"));
        // An empty type is refused with a message before anything is written.
        Assert.Equal("Type cannot be empty.", page.Find(".text-danger").TextContent);
        // Only the type changes: the modal hands back the day it was given.
        await page.InvokeAsync(() => page.Instance.SaveTransactionEditFromModal("Gas", added.Date.ToString("yyyy-MM-dd")));
        // A successful save closes the modal.
        Assert.Empty(page.FindAll("#transactionModalSave"));
        var saved = factory.CreateDbContext().Transactions.Single();
        Assert.Equal(("Gas", added.Date), (saved.Type, saved.Date));
        // The row's button now carries the new type in data-type.
        Assert.Equal("Gas", page.Find(".edit-transaction-btn").GetAttribute("data-type"));

        await page.InvokeAsync(() => page.Instance.DeleteTransaction(id));
        Assert.Empty(page.FindAll(".edit-transaction-btn"));
        // Delete removes both the row and the database record.
        Assert.Empty(factory.CreateDbContext().Transactions);
        this.AssertScriptsDefined();
    }

    [Fact]
    public async Task TypesAreAddedRenamedAndDeletedOnlyWhenUnused()
    {
        var factory = this.AddDatabase();
        var page = Render<Types>();

        await page.InvokeAsync(() => page.Instance.OnAddTypeClicked(" ", 10));
        // A name of only spaces counts as empty.
        Assert.Equal("Provide a type name.", page.Find(".text-danger").TextContent);
        await page.InvokeAsync(() => page.Instance.OnAddTypeClicked("Tax", 25));
        Assert.Equal("25%", page.Find(".badge").TextContent);

        var added = factory.CreateDbContext().TypePercents.Single();
        var id = added.Id;
        using (var db = factory.CreateDbContext())
        {
            // The entry is written straight to the database with the type's current name, outside
            // the page.
            db.Transactions.Add(new TransactionEntry { Date = DateTime.UtcNow, Type = "Tax", Amount = 5m });
            db.SaveChanges();
        }
        await page.InvokeAsync(() => page.Instance.EditType(id, "Tax"));
        // The modal input starts out holding the current name.
        Assert.Equal("Tax", page.Find("#editTypeNameInput").GetAttribute("value"));
        await page.InvokeAsync(() => page.Instance.SaveTypeEditFromModal(" ", "2024-03-05"));
        Assert.Equal("Type name cannot be empty.", page.Find(".text-danger").TextContent);
        // The trailing space is trimmed. The new day keeps the old time of day, so an entry made
        // at 14:30 is saved as 2024-03-05 14:30.
        await page.InvokeAsync(() => page.Instance.SaveTypeEditFromModal("Taxes ", "2024-03-05"));
        Assert.Empty(page.FindAll("#typeModalSave"));
        var saved = factory.CreateDbContext().TypePercents.Single();
        Assert.Equal(("Taxes", new DateTime(2024, 3, 5) + added.Date.TimeOfDay), (saved.Type, saved.Date));

        // The entry followed the rename, so the type in use is not deleted.
        Assert.Equal("Taxes", factory.CreateDbContext().Transactions.Single().Type);
        await page.InvokeAsync(() => page.Instance.DeleteType(id));
        // The message begins with the count of entries using the type, and the type and its button
        // stay.
        Assert.StartsWith("Cannot delete this type - it is used by 1 transaction(s).", page.Find(".text-danger").TextContent);
        Assert.Single(page.FindAll(".delete-type-btn"));

        using (var db = factory.CreateDbContext())
        {
            // ExecuteDelete removes every entry in one statement without going through the page.
            db.Transactions.ExecuteDelete();
        }
        await page.InvokeAsync(() => page.Instance.DeleteType(id));
        // With no entries left, the same delete goes through and the type's row and record are
        // gone.
        Assert.Empty(page.FindAll(".delete-type-btn"));
        Assert.Empty(factory.CreateDbContext().TypePercents);
        this.AssertScriptsDefined();
    }
}
