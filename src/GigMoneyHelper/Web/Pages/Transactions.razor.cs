/*
 * A Blazor page that lists transaction entries newest first under a running total, and lets the
 * user add entries, edit an entry's type and date, and delete entries. The markup is built by hand
 * and carries element ids and data attributes instead of Blazor event handlers. JavaScript
 * functions wired after render call back into the JSInvokable methods through one shared
 * DotNetObjectReference. Each database step opens its own short-lived context from the factory and
 * then reloads the whole list. A nonzero editingTransactionId both shows the edit modal and makes
 * every later render re-run the modal's JavaScript setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using GigMoneyHelper.Web.Data;
using GigMoneyHelper.Web.Models;
using Microsoft.JSInterop;

namespace GigMoneyHelper.Web.Pages;

[Route("/transactions")]
public class Transactions : ComponentBase, IDisposable
{
    /// <summary>
    /// Null until Load finishes. While null, the list shows a Loading row and the header total
    /// falls back to 0.00.
    /// </summary>
    private List<TransactionEntry>? transactions;
    /// <summary>
    /// Options for both type selects, ordered by name. Filled only during initialization, after the
    /// transactions.
    /// </summary>
    private List<TypePercent>? availableTypes;
    /// <summary>
    /// Set by OnAddTransactionClicked just before Add validates it, and reset after a successful
    /// insert.
    /// </summary>
    private string newType = string.Empty;
    private decimal newAmount;
    /// <summary>
    /// An empty value hides the error line. It is cleared only by a successful add or save, so a
    /// message stays visible until one of those succeeds.
    /// </summary>
    private string error = string.Empty;
    /// <summary>
    /// Zero means no edit is in progress. Any positive id renders the modal. Closing the modal or a
    /// successful save sets it back to zero.
    /// </summary>
    private long editingTransactionId = 0;
    private string editingTransactionType = string.Empty;
    /// <summary>
    /// Replaced with the stored date when EditTransaction finds the row. Its time of day is kept
    /// when the modal's date is applied.
    /// </summary>
    private DateTime editingTransactionDate = DateTime.UtcNow;
    /// <summary>
    /// Created lazily and shared by every JavaScript setup call. Dispose releases it, after which
    /// JavaScript can no longer call into this instance.
    /// </summary>
    private DotNetObjectReference<Transactions>? objRef;

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IDbContextFactory<AppDbContext> DbFactory { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are fixed per source position, and loop bodies reuse the same numbers on
    /// each pass, which is how Blazor diffs repeated rows between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Header with running total
        builder.OpenElement(0, "h2");
        builder.AddAttribute(1, "class", "h6");
        builder.AddContent(2, "Transactions ");
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "badge bg-primary float-end");
        builder.AddContent(5, "Total: $");
        // Sums the decimal amounts and formats them with two decimals. For example, 12.50 and 7.25
        // give "19.75".
        var total = transactions?.Sum(t => t.Amount).ToString("F2") ?? "0.00";
        builder.AddContent(6, total);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(7, "\r\n");

        // Add form
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "mb-3 d-flex gap-2");
        builder.OpenElement(10, "select");
        builder.AddAttribute(11, "class", "form-control form-control-sm");
        builder.AddAttribute(12, "id", "transactionType");
        builder.OpenElement(13, "option");
        builder.AddAttribute(14, "value");
        builder.AddContent(15, "-- Select Type --");
        builder.CloseElement();
        if (availableTypes != null)
        {
            foreach (var typeOption in availableTypes)
            {
                builder.OpenElement(16, "option");
                builder.AddAttribute(17, "value", typeOption.Type);
                builder.AddContent(18, typeOption.Type);
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        // The amount input and Add button have no bindings. The script wired by
        // setupAddTransactionButton reads the select and input by id and passes their values to
        // OnAddTransactionClicked.
        builder.AddMarkupContent(19, "\r\n    <input class=\"form-control form-control-sm\" type=\"number\" step=\"0.01\" placeholder=\"Amount\" id=\"transactionAmount\">\r\n    ");
        builder.AddMarkupContent(20, "<button type=\"button\" class=\"btn btn-sm btn-primary\" id=\"addTransactionBtn\">Add</button>");
        builder.CloseElement();

        if (!string.IsNullOrEmpty(error))
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "text-danger mb-2");
            builder.AddContent(23, error);
            builder.CloseElement();
        }

        // Edit modal
        if (editingTransactionId > 0)
        {
            // The modal is a plain div forced visible with d-block over a translucent backdrop, so
            // Blazor state alone shows or hides it. Neither field gets its current value here;
            // setupTransactionEditModal supplies the type and date after render.
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "modal d-block");
            builder.AddAttribute(26, "style", "background-color: rgba(0,0,0,0.5);");
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "modal-dialog");
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "modal-content");
            builder.AddMarkupContent(31, "<div class=\"modal-header\"><h5 class=\"modal-title\">Edit Transaction Type</h5>\r\n                    <button type=\"button\" class=\"btn-close\" id=\"transactionModalClose\"></button></div>\r\n                ");
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "modal-body");
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "mb-3");
            builder.AddMarkupContent(36, "<label class=\"form-label\">Type</label>\r\n                        ");
            builder.OpenElement(37, "select");
            builder.AddAttribute(38, "class", "form-control");
            builder.AddAttribute(39, "id", "editTransactionTypeSelect");
            builder.OpenElement(40, "option");
            builder.AddAttribute(41, "value");
            builder.AddContent(42, "-- Select Type --");
            builder.CloseElement();
            if (availableTypes != null)
            {
                foreach (var typeOption in availableTypes)
                {
                    builder.OpenElement(43, "option");
                    builder.AddAttribute(44, "value", typeOption.Type);
                    builder.AddContent(45, typeOption.Type);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(46, "\r\n                    ");
            builder.AddMarkupContent(47, "<div class=\"mb-3\"><label class=\"form-label\">Date</label>\r\n                        <input type=\"date\" class=\"form-control\" id=\"editTransactionDateInput\"></div>");
            builder.CloseElement();
            builder.AddMarkupContent(48, "\r\n                ");
            builder.AddMarkupContent(49, "<div class=\"modal-footer\"><button type=\"button\" class=\"btn btn-secondary\" id=\"transactionModalCancel\">Cancel</button>\r\n                    <button type=\"button\" class=\"btn btn-primary\" id=\"transactionModalSave\">Save</button></div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Transaction list
        builder.OpenElement(50, "ul");
        builder.AddAttribute(51, "class", "list-group");
        if (transactions == null)
        {
            builder.AddMarkupContent(52, "<li class=\"list-group-item\">Loading...</li>");
        }
        else
        {
            foreach (var entry in transactions)
            {
                builder.OpenElement(53, "li");
                builder.AddAttribute(54, "class", "list-group-item d-flex justify-content-between align-items-center");
                builder.OpenElement(55, "div");
                builder.OpenElement(56, "div");
                builder.AddContent(57, entry.Type);
                builder.CloseElement();
                builder.AddMarkupContent(58, "\r\n                    ");
                builder.OpenElement(59, "small");
                builder.AddAttribute(60, "class", "text-muted");
                // Add stores UtcNow, and the date is converted to the server's local time for
                // display. The "g" format gives the short date and time of the current culture.
                builder.AddContent(61, entry.Date.ToLocalTime().ToString("g"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(62, "\r\n                ");
                builder.OpenElement(63, "div");
                builder.AddAttribute(64, "class", "d-flex gap-2 align-items-center");
                builder.OpenElement(65, "span");
                builder.AddAttribute(66, "class", "badge bg-primary");
                builder.AddContent(67, entry.Amount.ToString("F2"));
                builder.CloseElement();
                builder.AddMarkupContent(68, "\r\n                    ");
                builder.OpenElement(69, "button");
                builder.AddAttribute(70, "type", "button");
                builder.AddAttribute(71, "class", "btn btn-sm btn-warning edit-transaction-btn");
                // The id and type let the wired button script call EditTransaction or
                // DeleteTransaction for this row, with the type prefilling the modal.
                builder.AddAttribute(72, "data-id", entry.Id);
                builder.AddAttribute(73, "data-type", entry.Type);
                builder.AddContent(74, "Edit");
                builder.CloseElement();
                builder.AddMarkupContent(75, "\r\n                    ");
                builder.OpenElement(76, "button");
                builder.AddAttribute(77, "type", "button");
                builder.AddAttribute(78, "class", "btn btn-sm btn-danger delete-transaction-btn");
                builder.AddAttribute(79, "data-id", entry.Id);
                builder.AddContent(80, "Delete");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }

    /// <summary>
    /// The two loads run one after the other, each on its own context. A render can happen while
    /// they are awaited, which shows the Loading row.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await Load();
        await LoadTypes();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                // The same reference is reused if one already exists, so JavaScript holds a single
                // handle to this component.
                objRef ??= DotNetObjectReference.Create(this);
                await JS.InvokeVoidAsync("setupAddTransactionButton", objRef);
                await JS.InvokeVoidAsync("setupTransactionButtons", objRef);
            }
            catch (Exception ex)
            {
                // Shown in the error line at once. If wiring fails, the page still renders but
                // its buttons have no handlers.
                error = "Initialization error: " + ex.Message;
                StateHasChanged();
            }
        }
        else if (editingTransactionId > 0)
        {
            // Setup modal when editing starts
            try
            {
                // Runs after every non-first render while the modal is open, not only the render
                // that opened it, so the modal fields are set again each time from the editing
                // fields. The date is sent as yyyy-MM-dd, the form a date input takes.
                objRef ??= DotNetObjectReference.Create(this);
                await JS.InvokeVoidAsync("setupTransactionEditModal", objRef, editingTransactionType, editingTransactionDate.ToString("yyyy-MM-dd"));
            }
            catch (Exception)
            {
                // Silent fail on modal setup
            }
        }
    }

    public void Dispose() => objRef?.Dispose();

    [JSInvokable]
    public async Task OnAddTransactionClicked(string type, decimal amount)
    {
        // Add sets error without re-rendering on validation failure or exception, so the
        // StateHasChanged here is what shows those messages.
        newType = type;
        newAmount = amount;
        await Add();
        StateHasChanged();
    }

    [JSInvokable]
    public async Task EditTransaction(long id, string transactionType)
    {
        // Show edit modal
        editingTransactionId = id;
        // The id and type are set before the lookup, so the modal opens even if the lookup throws
        // or finds nothing. In that case editingTransactionDate keeps whatever value it held
        // before.
        editingTransactionType = transactionType;
        
        // Load the current transaction date
        try
        {
            using var db = await DbFactory.CreateDbContextAsync();
            var transaction = await db.Transactions.FindAsync(id);
            if (transaction != null)
            {
                editingTransactionDate = transaction.Date;
            }
        }
        catch (Exception)
        {
            // Silent fail on date load
        }
        
        StateHasChanged();
    }

    [JSInvokable]
    public async Task DeleteTransaction(long id)
    {
        // Delete reloads the list only when the row still existed. No confirmation happens on this
        // side.
        await Delete(id);
        StateHasChanged();
    }

    [JSInvokable]
    public async Task SaveTransactionEditFromModal(string transactionType, string dateString)
    {
        // Called from JS when Save button is clicked
        editingTransactionType = transactionType;
        // Parses with the current culture. If parsing fails, the previous date is kept and the
        // save still goes ahead. For example, a stored time of 14:30 combined with a newly picked
        // day gives that day at 14:30.
        if (DateTime.TryParse(dateString, out var parsedDate))
        {
            // The input holds only the day, so the stored time of day is kept.
            editingTransactionDate = parsedDate.Date + editingTransactionDate.TimeOfDay;
        }
        await SaveTransactionEdit();
    }

    [JSInvokable]
    public void CloseTransactionEditModal()
    {
        // Only the id and type are cleared. The date is overwritten the next time EditTransaction
        // finds a row.
        editingTransactionId = 0;
        editingTransactionType = string.Empty;
        StateHasChanged();
    }

    private async Task SaveTransactionEdit()
    {
        // A blank or whitespace-only type is rejected. The id is left set, so the modal stays open
        // for another try.
        if (string.IsNullOrWhiteSpace(editingTransactionType))
        {
            error = "Type cannot be empty.";
            StateHasChanged();
            return;
        }

        try
        {
            using var db = await DbFactory.CreateDbContextAsync();
            // If the row was deleted meanwhile, nothing is saved, no error is set and the modal
            // stays open.
            var transaction = await db.Transactions.FindAsync(editingTransactionId);
            if (transaction != null)
            {
                // Trimmed in the same way as Add, so stored type names match the names on the
                // Types page.
                transaction.Type = editingTransactionType.Trim();
                transaction.Date = editingTransactionDate;
                await db.SaveChangesAsync();
                editingTransactionId = 0;
                editingTransactionType = string.Empty;
                error = null;
                // Reloading re-sorts the list, so a changed date can move the entry.
                await Load();
                StateHasChanged();
            }
        }
        catch (Exception ex)
        {
            error = "Error saving: " + ex.Message;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Replaces the whole list, ordered by Date, newest first.
    /// </summary>
    private async Task Load()
    {
        using var db = await DbFactory.CreateDbContextAsync();
        transactions = await db.Transactions.OrderByDescending(t => t.Date).ToListAsync();
    }

    /// <summary>
    /// Called only from OnInitializedAsync, so types added elsewhere after this page loads do not
    /// appear in the selects until the page is initialized again.
    /// </summary>
    private async Task LoadTypes()
    {
        using var db = await DbFactory.CreateDbContextAsync();
        availableTypes = await db.TypePercents.OrderBy(t => t.Type).ToListAsync();
    }

    private async Task Add()
    {
        // Rejects a blank type or a non-positive amount. For example, 0 and -5 fail and 0.01
        // passes. The method returns without rendering and relies on the caller to render.
        if (string.IsNullOrWhiteSpace(newType) || newAmount <= 0)
        {
            error = "Select a type and provide an amount.";
            return;
        }
        error = null;
        try
        {
            using var db = await DbFactory.CreateDbContextAsync();
            // The date is the insert time in UTC. The type is trimmed but not checked against
            // availableTypes.
            db.Transactions.Add(new TransactionEntry { Date = DateTime.UtcNow, Type = newType.Trim(), Amount = newAmount });
            await db.SaveChangesAsync();
            newType = string.Empty;
            newAmount = 0;
            await Load();
            StateHasChanged();
        }
        catch (Exception ex)
        {
            // The raw exception message goes to the error line, which the caller renders.
            error = ex.Message;
        }
    }

    /// <summary>
    /// Exceptions are not caught here, so they reach the JavaScript caller through
    /// DeleteTransaction.
    /// </summary>
    private async Task Delete(long id)
    {
        using var db = await DbFactory.CreateDbContextAsync();
        var t = await db.Transactions.FindAsync(id);
        if (t != null)
        {
            db.Transactions.Remove(t);
            await db.SaveChangesAsync();
            await Load();
        }
    }
}
