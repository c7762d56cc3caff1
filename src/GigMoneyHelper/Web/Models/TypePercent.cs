namespace GigMoneyHelper.Web.Models;

/// <summary>
/// A category with the percentage of every deposit to set aside for it.
/// </summary>
public class TypePercent
{
    public long Id { get; set; }
    public DateTime Date { get; set; }
    public string Type { get; set; } = string.Empty;
    public double Percent { get; set; }
}
