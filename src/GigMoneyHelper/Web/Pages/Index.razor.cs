/*
 * Renders a budgeting dashboard for a chosen date range: totals of deposits and transactions, the
 * balance between them, and how much of that balance each percentage-based type still claims.
 * OnInitializedAsync sets the current calendar year as the range and runs UpdateCalculations,
 * which loads from a fresh database context and fills every field the render methods read. After
 * the first render, a .NET object reference goes to two JavaScript setup functions, and the page
 * is then driven by the three JSInvokable callbacks rather than by Blazor bindings. Each callback
 * changes one input field, reruns UpdateCalculations and forces a re-render.
 */
using GigMoneyHelper.Web.Data;
using GigMoneyHelper.Web.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;

namespace GigMoneyHelper.Web.Pages;

/// <summary>
/// The tree is built by hand with fixed sequence numbers, so it does not depend on a Razor
/// template.
/// </summary>
[Route("/")]
public class Index : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IDbContextFactory<AppDbContext> DbFactory { get; set; } = null!;

    /// <summary>
    /// Holds MinValue only until OnInitializedAsync sets the range. Both dates are at midnight, and
    /// the query widens endDate to cover its whole day.
    /// </summary>
    private DateTime startDate = DateTime.MinValue;
    private DateTime endDate = DateTime.MinValue;
    /// <summary>
    /// Null means the first load has not finished, and the list shows "Loading...". An empty list
    /// means no rows exist.
    /// </summary>
    private List<DepositEntry>? recentDeposits;
    private List<TransactionEntry>? recentTransactions;
    private List<OwedByTypeItem>? owedByType;
    /// <summary>
    /// Only a positive value starts the discrepancy check. Zero, the initial value, means no
    /// balance has been entered.
    /// </summary>
    private decimal enteredBalance = 0;
    private decimal totalDeposited;
    private decimal totalPaid;
    /// <summary>
    /// Equals totalDeposited minus totalPaid for the selected range, so it can be negative.
    /// </summary>
    private decimal calculatedBalance;
    /// <summary>
    /// The calculated balance minus the sum of each type's positive remaining amount. Types already
    /// overpaid do not lower it.
    /// </summary>
    private decimal unallocatedMoney;
    private string discrepancyMessage = string.Empty;
    private string discrepancyClass = string.Empty;
    /// <summary>
    /// Rewritten on every recalculation, so a message set just before UpdateCalculations runs is
    /// replaced by the calculation summary.
    /// </summary>
    private string debugInfo = string.Empty;
    /// <summary>
    /// Created once after the first render and released in Dispose. It lets the JavaScript side
    /// call this instance's JSInvokable methods.
    /// </summary>
    private DotNetObjectReference<Index>? objRef;

    /// <summary>
    /// Each section helper uses its own fixed range of sequence numbers, and the spacer calls
    /// between them continue from the end of the previous range. A number should stay fixed for its
    /// place in the code, because the renderer diffs by sequence number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<style>\r\n    h1:focus {\r\n        outline: none;\r\n    }\r\n</style>\r\n\r\n");
        builder.AddMarkupContent(1, "<h1 class=\"mb-4\">Dashboard</h1>\r\n\r\n\r\n");
        RenderDateRange(builder);
        builder.AddMarkupContent(39, "\r\n\r\n\r\n");
        RenderSummaryCards(builder);
        builder.AddMarkupContent(85, "\r\n\r\n\r\n");
        RenderBalanceVerification(builder);
        builder.AddMarkupContent(118, "\r\n\r\n\r\n");
        RenderOwedByType(builder);
        builder.AddMarkupContent(146, "\r\n\r\n\r\n");
        RenderRecentActivity(builder);
    }

    private void RenderDateRange(RenderTreeBuilder builder)
    {
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card mb-4");
        builder.AddMarkupContent(4, "<div class=\"card-header\"><h5 class=\"mb-0\">Date Range</h5></div>\r\n    ");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "card-body");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "row g-3 mb-3");
        // Both calls reuse sequence numbers 9 to 16. This is accepted because each call is a
        // separate element subtree, and the next number used here continues at 17.
        RenderDateInput(builder, "Start Date", "startDateInput", startDate);
        builder.AddMarkupContent(17, "\r\n            ");
        RenderDateInput(builder, "End Date", "endDateInput", endDate);
        builder.CloseElement();

        builder.AddMarkupContent(26, "\r\n        ");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "row");
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "col-12");
        builder.OpenElement(31, "small");
        builder.AddAttribute(32, "class", "text-muted");
        builder.AddContent(33, "Showing data from ");
        builder.OpenElement(34, "strong");
        builder.AddContent(35, startDate.ToString("MMM dd, yyyy"));
        builder.CloseElement();
        builder.AddContent(36, " to ");
        builder.OpenElement(37, "strong");
        builder.AddContent(38, endDate.ToString("MMM dd, yyyy"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The input's value is only written on render, with no change handler. Date changes reach the
    /// component through the JavaScript callbacks that find the input by its id.
    /// </summary>
    private static void RenderDateInput(RenderTreeBuilder builder, string label, string inputId, DateTime value)
    {
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "col-md-6");
        builder.AddMarkupContent(11, $"<label class=\"form-label\">{label}</label>\r\n                ");
        builder.OpenElement(12, "input");
        builder.AddAttribute(13, "type", "date");
        builder.AddAttribute(14, "class", "form-control");
        builder.AddAttribute(15, "id", inputId);
        // HTML date inputs need the ISO yyyy-MM-dd form, not the display format used in the
        // caption.
        builder.AddAttribute(16, "value", value.ToString("yyyy-MM-dd"));
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderSummaryCards(RenderTreeBuilder builder)
    {
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "row mb-4");
        RenderSummaryCard(builder, "Total Deposited", "text-success", totalDeposited);
        builder.AddMarkupContent(52, "\r\n    ");
        RenderSummaryCard(builder, "Total Paid", "text-danger", totalPaid);
        builder.AddMarkupContent(63, "\r\n    ");
        // A zero balance shows in the success color. Only a negative balance turns red.
        RenderSummaryCard(builder, "Current Balance", calculatedBalance >= 0 ? "text-success" : "text-danger", calculatedBalance);
        builder.AddMarkupContent(74, "\r\n    ");
        RenderSummaryCard(builder, "Unallocated", unallocatedMoney >= 0 ? "text-info" : "text-warning", unallocatedMoney);
        builder.CloseElement();
    }

    /// <summary>
    /// Called four times with the same sequence numbers 42 to 51. The amount is shown with a dollar
    /// sign and two decimals, for example 1234.5 as "$1234.50".
    /// </summary>
    private static void RenderSummaryCard(RenderTreeBuilder builder, string title, string valueClass, decimal value)
    {
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "col-md-3");
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "card");
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "card-body");
        builder.AddMarkupContent(48, $"<h6 class=\"card-title text-muted\">{title}</h6>\r\n                ");
        builder.OpenElement(49, "h3");
        builder.AddAttribute(50, "class", valueClass);
        builder.AddContent(51, $"${value:F2}");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderBalanceVerification(RenderTreeBuilder builder)
    {
        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "card mb-4");
        builder.AddMarkupContent(88, "<div class=\"card-header\"><h5 class=\"mb-0\">Balance Verification</h5></div>\r\n    ");
        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "card-body");
        // These inputs carry no Blazor bindings. Their ids are looked up by the interop
        // setup scripts, so renaming them would break the balance check.
        builder.AddMarkupContent(91, "<div class=\"row mb-3\"><div class=\"col-md-6\"><label class=\"form-label\">Entered Balance (Optional)</label>\r\n                <input type=\"number\" id=\"enteredBalanceInput\" class=\"form-control\" step=\"0.01\" placeholder=\"Enter your actual balance\"></div>\r\n            <div class=\"col-md-6\"><label class=\"form-label\">&nbsp;</label>\r\n                <button type=\"button\" class=\"btn btn-sm btn-primary w-100\" id=\"checkBalanceBtn\">Check Balance</button></div></div>\r\n        ");

        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "row mb-3");
        builder.OpenElement(94, "div");
        builder.AddAttribute(95, "class", "col-12");
        builder.OpenElement(96, "small");
        builder.AddAttribute(97, "class", "text-muted");
        builder.AddContent(98, "Current entered value: ");
        // This element is static markup that always renders "0". The component never writes
        // enteredBalance into it.
        builder.AddMarkupContent(99, "<strong id=\"balanceDisplay\">0</strong> | Calculated balance: ");
        builder.OpenElement(100, "strong");
        builder.AddContent(101, calculatedBalance.ToString("F2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The message is empty until a positive balance has been entered. It is cleared again
        // whenever the entered balance is not positive.
        if (!string.IsNullOrEmpty(discrepancyMessage))
        {
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "row");
            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "col-md-6");
            builder.AddMarkupContent(106, "<label class=\"form-label\">Discrepancy</label>\r\n                    ");
            builder.OpenElement(107, "div");
            // discrepancyClass is a Bootstrap alert variant set in UpdateCalculations: success,
            // danger or info.
            builder.AddAttribute(108, "class", "alert " + discrepancyClass + " mb-0");
            builder.AddContent(109, discrepancyMessage);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(debugInfo))
        {
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "row mt-3");
            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "col-12");
            builder.OpenElement(114, "small");
            builder.AddAttribute(115, "class", "text-muted");
            builder.AddContent(116, "Debug: ");
            builder.AddContent(117, debugInfo);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Lists only types whose percent is above zero, sorted by type name, as loaded in
    /// UpdateCalculations.
    /// </summary>
    private void RenderOwedByType(RenderTreeBuilder builder)
    {
        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "class", "card");
        builder.AddMarkupContent(121, "<div class=\"card-header\"><h5 class=\"mb-0\">Amount Owed by Type</h5></div>\r\n    ");
        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "class", "card-body");

        if (owedByType == null || owedByType.Count == 0)
        {
            builder.AddMarkupContent(124, "<p class=\"text-muted\">No types with percentages configured.</p>");
        }
        else
        {
            builder.OpenElement(125, "div");
            builder.AddAttribute(126, "class", "table-responsive");
            builder.OpenElement(127, "table");
            builder.AddAttribute(128, "class", "table table-sm table-hover mb-0");
            builder.AddMarkupContent(129, "<thead class=\"table-light\"><tr><th>Type</th>\r\n                            <th class=\"text-end\">Owed</th>\r\n                            <th class=\"text-end\">Paid</th>\r\n                            <th class=\"text-end\">Still Owed</th></tr></thead>\r\n                    ");
            builder.OpenElement(130, "tbody");
            foreach (var item in owedByType)
            {
                builder.OpenElement(131, "tr");
                builder.OpenElement(132, "td");
                builder.AddContent(133, item.Type);
                builder.CloseElement();
                builder.AddMarkupContent(134, "\r\n                                ");
                builder.OpenElement(135, "td");
                builder.AddAttribute(136, "class", "text-end");
                builder.AddContent(137, $"${item.Owed:F2}");
                builder.CloseElement();
                builder.AddMarkupContent(138, "\r\n                                ");
                builder.OpenElement(139, "td");
                builder.AddAttribute(140, "class", "text-end");
                builder.AddContent(141, $"${item.Paid:F2}");
                builder.CloseElement();
                builder.AddMarkupContent(142, "\r\n                                ");
                builder.OpenElement(143, "td");
                // Still-owed values are clamped at zero, so this is red when money remains and
                // green when a type is fully or over paid.
                builder.AddAttribute(144, "class", "text-end " + (item.StillOwed > 0 ? "text-danger" : "text-success"));
                builder.AddContent(145, $"${item.StillOwed:F2}");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Both lists show the ten newest rows of all time, not only rows in the selected range.
    /// </summary>
    private void RenderRecentActivity(RenderTreeBuilder builder)
    {
        builder.OpenElement(147, "div");
        builder.AddAttribute(148, "class", "row mt-4");

        builder.OpenElement(149, "div");
        builder.AddAttribute(150, "class", "col-md-6");
        builder.OpenElement(151, "div");
        builder.AddAttribute(152, "class", "card");
        builder.AddMarkupContent(153, "<div class=\"card-header\"><h5 class=\"mb-0\">Recent Deposits</h5></div>\r\n            ");
        builder.OpenElement(154, "div");
        builder.AddAttribute(155, "class", "card-body p-0");
        builder.OpenElement(156, "ul");
        builder.AddAttribute(157, "class", "list-group list-group-flush");
        if (recentDeposits == null)
        {
            builder.AddMarkupContent(158, "<li class=\"list-group-item text-muted\">Loading...</li>");
        }
        else if (recentDeposits.Count == 0)
        {
            builder.AddMarkupContent(159, "<li class=\"list-group-item text-muted\">No deposits</li>");
        }
        else
        {
            foreach (var deposit in recentDeposits)
            {
                builder.OpenElement(160, "li");
                builder.AddAttribute(161, "class", "list-group-item d-flex justify-content-between align-items-center");
                builder.OpenElement(162, "div");
                builder.OpenElement(163, "small");
                builder.AddAttribute(164, "class", "text-muted");
                // Dates are shown converted to local time in the culture's short date and time
                // pattern.
                builder.AddContent(165, deposit.Date.ToLocalTime().ToString("g"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(166, "\r\n                                ");
                builder.OpenElement(167, "span");
                builder.AddAttribute(168, "class", "badge bg-success");
                builder.AddContent(169, deposit.Deposit.ToString("F2"));
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(170, "\r\n    ");

        builder.OpenElement(171, "div");
        builder.AddAttribute(172, "class", "col-md-6");
        builder.OpenElement(173, "div");
        builder.AddAttribute(174, "class", "card");
        builder.AddMarkupContent(175, "<div class=\"card-header\"><h5 class=\"mb-0\">Recent Transactions</h5></div>\r\n            ");
        builder.OpenElement(176, "div");
        builder.AddAttribute(177, "class", "card-body p-0");
        builder.OpenElement(178, "ul");
        builder.AddAttribute(179, "class", "list-group list-group-flush");
        if (recentTransactions == null)
        {
            builder.AddMarkupContent(180, "<li class=\"list-group-item text-muted\">Loading...</li>");
        }
        else if (recentTransactions.Count == 0)
        {
            builder.AddMarkupContent(181, "<li class=\"list-group-item text-muted\">No transactions</li>");
        }
        else
        {
            foreach (var transaction in recentTransactions)
            {
                builder.OpenElement(182, "li");
                builder.AddAttribute(183, "class", "list-group-item d-flex justify-content-between align-items-center");
                builder.OpenElement(184, "div");
                builder.OpenElement(185, "div");
                builder.AddContent(186, transaction.Type);
                builder.CloseElement();
                builder.AddMarkupContent(187, "\r\n                                    ");
                builder.OpenElement(188, "small");
                builder.AddAttribute(189, "class", "text-muted");
                builder.AddContent(190, transaction.Date.ToLocalTime().ToString("g"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(191, "\r\n                                ");
                builder.OpenElement(192, "span");
                builder.AddAttribute(193, "class", "badge bg-primary");
                builder.AddContent(194, transaction.Amount.ToString("F2"));
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Blazor renders once while this awaits, which is why the lists can briefly show "Loading...".
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // The range starts at the current local year's January 1 and ends on December 31 of the
        // same year.
        startDate = new DateTime(DateTime.Now.Year, 1, 1);
        endDate = new DateTime(DateTime.Now.Year, 12, 31);
        await UpdateCalculations();
    }

    /// <summary>
    /// JavaScript interop is only available after rendering, so setup happens here and only on the
    /// first render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                objRef = DotNetObjectReference.Create(this);
                // The check-button setup runs before the date-input setup. If it throws, the
                // date-input setup is skipped and the error is shown as debug text.
                await JS.InvokeVoidAsync("setupCheckBalanceButton", objRef);
                await JS.InvokeVoidAsync("setupDashboardDateInputs", objRef);
            }
            catch (Exception ex) { debugInfo = "Setup error: " + ex.Message; StateHasChanged(); }
        }
    }

    /// <summary>
    /// Releasing the reference stops the JavaScript side from calling into a disposed component.
    /// </summary>
    public void Dispose() => objRef?.Dispose();

    /// <summary>
    /// Called from JavaScript. A string that DateTime.TryParse rejects under the current culture,
    /// such as an empty one, leaves the range unchanged and triggers no re-render.
    /// </summary>
    [JSInvokable]
    public async Task OnStartDateChanged(string dateString)
    {
        if (DateTime.TryParse(dateString, out var dt))
        {
            startDate = dt;
            await UpdateCalculations();
            // Calls from JavaScript do not re-render automatically, so StateHasChanged is required
            // to show the new totals.
            StateHasChanged();
        }
    }

    [JSInvokable]
    public async Task OnEndDateChanged(string dateString)
    {
        if (DateTime.TryParse(dateString, out var dt))
        {
            endDate = dt;
            await UpdateCalculations();
            StateHasChanged();
        }
    }

    /// <summary>
    /// The debug text set here is overwritten by UpdateCalculations before the render, so it never
    /// appears.
    /// </summary>
    [JSInvokable]
    public async Task CheckBalanceWithValue(decimal balanceValue)
    {
        enteredBalance = balanceValue;
        debugInfo = $"Check button clicked with value: {balanceValue:F2}";
        await UpdateCalculations();
        StateHasChanged();
    }

    /// <summary>
    /// Recomputes every displayed value from the database. It opens its own short-lived context, so
    /// calls from separate callbacks do not share a context.
    /// </summary>
    private async Task UpdateCalculations()
    {
        await using var db = await DbFactory.CreateDbContextAsync();

        // The upper bound is the last tick of the end day. For example, an end of Dec 31 00:00
        // becomes Dec 31 23:59:59.9999999, so entries later that day are included.
        var deposits = await db.Deposits.Where(d => d.Date >= startDate && d.Date <= endDate.AddDays(1).AddTicks(-1)).ToListAsync();
        var transactions = await db.Transactions.Where(t => t.Date >= startDate && t.Date <= endDate.AddDays(1).AddTicks(-1)).ToListAsync();
        // Types with zero or negative percent are excluded from both the table and the allocation.
        var types = await db.TypePercents.Where(tp => tp.Percent > 0).OrderBy(tp => tp.Type).ToListAsync();

        totalDeposited = deposits.Sum(d => d.Deposit);
        totalPaid = transactions.Sum(t => t.Amount);
        calculatedBalance = totalDeposited - totalPaid;

        owedByType = new List<OwedByTypeItem>();
        decimal allocated = 0;
        foreach (var type in types)
        {
            // Each type's share comes from total deposits in the range. For example, $1000
            // deposited at 25 percent gives $250 owed.
            var owed = totalDeposited * ((decimal)type.Percent / 100m);
            // Payments are matched to a type by exact type string. Transactions whose type has no
            // percent count in totalPaid but in no row.
            var paid = transactions.Where(t => t.Type == type.Type).Sum(t => t.Amount);
            var stillOwed = owed - paid;
            // Only positive remainders are allocated. With $250 owed and $100 paid, $150 is added.
            // With $300 paid, the remainder of -$50 adds nothing and shows as $0.
            if (stillOwed > 0) allocated += stillOwed;
            owedByType.Add(new OwedByTypeItem
            {
                Type = type.Type,
                Owed = owed,
                Paid = paid,
                StillOwed = stillOwed > 0 ? stillOwed : 0
            });
        }
        // Example: $1000 deposited and $400 paid give a $600 balance. With $150 still owed, that
        // leaves $450 unallocated.
        unallocatedMoney = calculatedBalance - allocated;

        // Only positive entries are compared. Entering zero or a negative value clears the
        // discrepancy panel.
        if (enteredBalance > 0)
        {
            // A positive discrepancy means more money is on hand than recorded. For example, an
            // entered $620 against a calculated $600 gives +$20 and a green alert, while $580
            // gives -$20 and a red one.
            var discrepancy = enteredBalance - calculatedBalance;
            debugInfo = $"Entered: {enteredBalance:F2}, Calculated: {calculatedBalance:F2}, Discrepancy: {discrepancy:F2}";
            
            if (discrepancy != 0)
            {
                discrepancyMessage = $"Discrepancy: ${discrepancy:F2}";
                discrepancyClass = discrepancy > 0 ? "alert-success" : "alert-danger";
            }
            else
            {
                discrepancyMessage = "Balance matches!";
                discrepancyClass = "alert-info";
            }
        }
        else
        {
            discrepancyMessage = string.Empty;
            debugInfo = $"Entered Balance: {enteredBalance:F2}, Deposits: {deposits.Count}, Transactions: {transactions.Count}, Types: {types.Count}, Calculated Balance: {calculatedBalance:F2}";
        }

        // These use the same context as the range queries but ignore startDate and endDate. They
        // are ordered newest first and capped at ten rows.
        recentDeposits = await db.Deposits.OrderByDescending(d => d.Date).Take(10).ToListAsync();
        recentTransactions = await db.Transactions.OrderByDescending(t => t.Date).Take(10).ToListAsync();
    }

    /// <summary>
    /// One table row per type. StillOwed is clamped at zero, while Owed and Paid are the raw
    /// values.
    /// </summary>
    private sealed class OwedByTypeItem
    {
        public string Type { get; set; } = string.Empty;
        public decimal Owed { get; set; }
        public decimal Paid { get; set; }
        public decimal StillOwed { get; set; }
    }
}
