namespace GigMoneyHelper.Web.Models;

/// <summary>
/// Money paid in. Deposits have no page; they arrive through POST /api/deposits.
/// </summary>
public class DepositEntry
{
    public long Id { get; set; }
    public DateTime Date { get; set; }
    public decimal Deposit { get; set; }
}
