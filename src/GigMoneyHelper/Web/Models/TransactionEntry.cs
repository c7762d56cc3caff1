namespace GigMoneyHelper.Web.Models;

/// <summary>
/// An income entry. Type holds the category name, not its id.
/// </summary>
public class TransactionEntry
{
    public long Id { get; set; }
    public DateTime Date { get; set; }
    public string Type { get; set; } = string.Empty;
    public decimal Amount { get; set; }
}
