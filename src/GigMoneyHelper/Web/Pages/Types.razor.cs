/*
 * A Blazor page that manages TypePercent records: each has a name, a percent and a date, and the
 * page lets the user add, rename, re-date and delete them. It uses the same pattern as the
 * transactions page: hand-built markup, JavaScript-wired buttons calling JSInvokable methods
 * through a shared DotNetObjectReference, one database context per step, and a full reload
 * afterwards. Transactions refer to a type by its name string. For that reason a rename rewrites
 * the matching transactions in the same save, and a delete is refused while any transaction still
 * uses the name.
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

[Route("/types")]
public class Types : ComponentBase, IDisposable
{
    /// <summary>
    /// Null until Load finishes, which shows the Loading row. Ordered by name.
    /// </summary>
    private List<TypePercent>? types;
    private string newType = string.Empty;
    /// <summary>
    /// Set from the value JavaScript passes and reset to 0 after a successful insert.
    /// </summary>
    private double newPercent = 0;
    private string error = string.Empty;
    /// <summary>
    /// Zero means no edit is in progress. A positive id renders the modal and re-runs its
    /// JavaScript setup after each render.
    /// </summary>
    private long editingTypeId = 0;
    private string editingTypeName = string.Empty;
    /// <summary>
    /// Replaced with the stored date when EditType finds the row. Its time of day survives a date
    /// change made in the modal.
    /// </summary>
    private DateTime editingTypeDate = DateTime.UtcNow;
    private DotNetObjectReference<Types>? objRef;

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IDbContextFactory<AppDbContext> DbFactory { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Header and add form
        builder.AddMarkupContent(0, "<h2 class=\"h6\">Types / Percents</h2>\r\n");
        // Static markup with no bindings. The script wired by setupAddTypeButton reads typeName
        // and typePercent by id and calls OnAddTypeClicked.
        builder.AddMarkupContent(1, "<div class=\"mb-3 d-flex gap-2\"><input class=\"form-control form-control-sm\" placeholder=\"Type\" id=\"typeName\">\r\n    <input class=\"form-control form-control-sm\" type=\"number\" step=\"0.01\" placeholder=\"Percent\" id=\"typePercent\">\r\n    <button type=\"button\" class=\"btn btn-sm btn-secondary\" id=\"addTypeBtn\">Add</button></div>");

        if (!string.IsNullOrEmpty(error))
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "text-danger mb-2");
            builder.AddContent(4, error);
            builder.CloseElement();
        }

        // Edit modal
        if (editingTypeId > 0)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "modal d-block");
            builder.AddAttribute(7, "style", "background-color: rgba(0,0,0,0.5);");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "modal-dialog");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "modal-content");
            builder.AddMarkupContent(12, "<div class=\"modal-header\"><h5 class=\"modal-title\">Edit Type</h5>\r\n                    <button type=\"button\" class=\"btn-close\" id=\"typeModalClose\"></button></div>\r\n                ");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "modal-body");
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "mb-3");
            builder.AddMarkupContent(17, "<label class=\"form-label\">Type Name</label>\r\n                        ");
            builder.OpenElement(18, "input");
            builder.AddAttribute(19, "type", "text");
            builder.AddAttribute(20, "class", "form-control");
            builder.AddAttribute(21, "id", "editTypeNameInput");
            builder.AddAttribute(22, "placeholder", "Type name");
            // Unlike the date, the name is prefilled by Blazor through the value attribute, so
            // setupTypeEditModal receives only the date.
            builder.AddAttribute(23, "value", editingTypeName);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(24, "\r\n                    ");
            builder.AddMarkupContent(25, "<div class=\"mb-3\"><label class=\"form-label\">Date</label>\r\n                        <input type=\"date\" class=\"form-control\" id=\"editTypeDateInput\"></div>");
            builder.CloseElement();
            builder.AddMarkupContent(26, "\r\n                ");
            builder.AddMarkupContent(27, "<div class=\"modal-footer\"><button type=\"button\" class=\"btn btn-secondary\" id=\"typeModalCancel\">Cancel</button>\r\n                    <button type=\"button\" class=\"btn btn-primary\" id=\"typeModalSave\">Save</button></div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Type list
        builder.OpenElement(28, "ul");
        builder.AddAttribute(29, "class", "list-group");
        if (types == null)
        {
            builder.AddMarkupContent(30, "<li class=\"list-group-item\">Loading...</li>");
        }
        else
        {
            foreach (var item in types)
            {
                builder.OpenElement(31, "li");
                builder.AddAttribute(32, "class", "list-group-item d-flex justify-content-between align-items-center");
                builder.OpenElement(33, "div");
                builder.OpenElement(34, "div");
                builder.AddContent(35, item.Type);
                builder.CloseElement();
                builder.AddMarkupContent(36, "\r\n                    ");
                builder.OpenElement(37, "small");
                builder.AddAttribute(38, "class", "text-muted");
                // The date is stored as UTC and shown in server local time using the culture's
                // short "g" format.
                builder.AddContent(39, item.Date.ToLocalTime().ToString("g"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(40, "\r\n                ");
                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "d-flex gap-2");
                builder.OpenElement(43, "span");
                builder.AddAttribute(44, "class", "badge bg-info");
                // The raw double is followed by a literal percent sign with no rounding. For
                // example, 12.5 shows as "12.5%".
                builder.AddContent(45, item.Percent);
                builder.AddContent(46, "%");
                builder.CloseElement();
                builder.AddMarkupContent(47, "\r\n                    ");
                builder.OpenElement(48, "button");
                builder.AddAttribute(49, "type", "button");
                builder.AddAttribute(50, "class", "btn btn-sm btn-warning edit-type-btn");
                builder.AddAttribute(51, "data-id", item.Id);
                // The id and name let the wired script call EditType or DeleteType, with the name
                // prefilling the modal.
                builder.AddAttribute(52, "data-name", item.Type);
                builder.AddContent(53, "Edit");
                builder.CloseElement();
                builder.AddMarkupContent(54, "\r\n                    ");
                builder.OpenElement(55, "button");
                builder.AddAttribute(56, "type", "button");
                builder.AddAttribute(57, "class", "btn btn-sm btn-danger delete-type-btn");
                builder.AddAttribute(58, "data-id", item.Id);
                builder.AddContent(59, "Delete");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        await Load();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                // Created once and reused by the modal setup below. Dispose releases it.
                objRef ??= DotNetObjectReference.Create(this);
                await JS.InvokeVoidAsync("setupAddTypeButton", objRef);
                await JS.InvokeVoidAsync("setupTypeButtons", objRef);
            }
            catch (Exception ex)
            {
                error = "Initialization error: " + ex.Message;
                StateHasChanged();
            }
        }
        else if (editingTypeId > 0)
        {
            // Setup modal when editing starts
            try
            {
                objRef ??= DotNetObjectReference.Create(this);
                // Runs after every non-first render while the modal is open. The date goes out as
                // yyyy-MM-dd for the date input.
                await JS.InvokeVoidAsync("setupTypeEditModal", objRef, editingTypeDate.ToString("yyyy-MM-dd"));
            }
            catch (Exception)
            {
                // Silent fail on modal setup
            }
        }
    }

    public void Dispose() => objRef?.Dispose();

    [JSInvokable]
    public async Task OnAddTypeClicked(string type, double percent)
    {
        newType = type;
        newPercent = percent;
        // Add does not render on failure, so this call shows its error message or the reloaded
        // list.
        await Add();
        StateHasChanged();
    }

    [JSInvokable]
    public async Task EditType(long id, string typeName)
    {
        // Show edit modal
        editingTypeId = id;
        // Set before the lookup, so the modal opens even if the date load fails. In that case
        // editingTypeDate keeps its previous value.
        editingTypeName = typeName;
        
        // Load the current type date
        try
        {
            using var db = await DbFactory.CreateDbContextAsync();
            var type = await db.TypePercents.FindAsync(id);
            if (type != null)
            {
                editingTypeDate = type.Date;
            }
        }
        catch (Exception)
        {
            // Silent fail on date load
        }
        
        StateHasChanged();
    }

    [JSInvokable]
    public async Task DeleteType(long id)
    {
        // Check if type is being used in transactions
        try
        {
            using var db = await DbFactory.CreateDbContextAsync();
            // If the type is already gone, the usage check is skipped and Delete finds nothing to
            // remove.
            var typeToDelete = await db.TypePercents.FindAsync(id);
            if (typeToDelete != null)
            {
                // An exact name match, which works because both pages trim names on write. For
                // example, with 3 transactions named "Delivery", the message reports 3 and nothing
                // is deleted.
                var transactionCount = await db.Transactions.CountAsync(t => t.Type == typeToDelete.Type);
                if (transactionCount > 0)
                {
                    error = $"Cannot delete this type - it is used by {transactionCount} transaction(s). Please update or delete those transactions first.";
                    StateHasChanged();
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            error = "Error checking type usage: " + ex.Message;
            StateHasChanged();
            return;
        }
        
        // The check and the delete use separate contexts. Delete itself does not repeat the usage
        // check.
        await Delete(id);
        StateHasChanged();
    }

    [JSInvokable]
    public async Task SaveTypeEditFromModal(string typeName, string dateString)
    {
        // Called from JS when Save button is clicked
        editingTypeName = typeName;
        // Parses with the current culture. If parsing fails, the stored date is kept and the save
        // continues. For example, 09:15 on the old day becomes 09:15 on the chosen day.
        if (DateTime.TryParse(dateString, out var parsedDate))
        {
            // The input holds only the day, so the stored time of day is kept.
            editingTypeDate = parsedDate.Date + editingTypeDate.TimeOfDay;
        }
        await SaveTypeEdit();
    }

    [JSInvokable]
    public void CloseTypeEditModal()
    {
        editingTypeId = 0;
        editingTypeName = string.Empty;
        StateHasChanged();
    }

    private async Task SaveTypeEdit()
    {
        // A blank name is rejected. The modal stays open because the id is left set.
        if (string.IsNullOrWhiteSpace(editingTypeName))
        {
            error = "Type name cannot be empty.";
            StateHasChanged();
            return;
        }

        try
        {
            using var db = await DbFactory.CreateDbContextAsync();
            // If the row no longer exists, nothing is saved and the modal stays open without an
            // error.
            var type = await db.TypePercents.FindAsync(editingTypeId);
            if (type != null)
            {
                // Trimmed, the same as in Add, so names compare consistently in the delete check.
                // Entries hold the name, so those under the old one follow the rename.
                var entries = await db.Transactions.Where(t => t.Type == type.Type).ToListAsync();
                // This must come after the query above, which matches on the old name. If the
                // query ran after the rename, it would find no transactions.
                type.Type = editingTypeName.Trim();
                foreach (var entry in entries) entry.Type = type.Type;
                type.Date = editingTypeDate;
                // The type and all renamed transactions are written in one save.
                await db.SaveChangesAsync();
                editingTypeId = 0;
                editingTypeName = string.Empty;
                error = null;
                // Reloading re-sorts by name, so a renamed type can move in the list.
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

    private async Task Load()
    {
        using var db = await DbFactory.CreateDbContextAsync();
        // Replaces the whole list, ordered alphabetically by name.
        types = await db.TypePercents.OrderBy(t => t.Type).ToListAsync();
    }

    private async Task Add()
    {
        // Only the name is validated. Any percent, including 0 or a negative value, is accepted.
        if (string.IsNullOrWhiteSpace(newType)) { error = "Provide a type name."; return; }
        error = null;
        try
        {
            using var db = await DbFactory.CreateDbContextAsync();
            // The date is the insert time in UTC. The name is trimmed, which the usage count in
            // DeleteType depends on.
            db.TypePercents.Add(new TypePercent { Date = DateTime.UtcNow, Type = newType.Trim(), Percent = newPercent });
            await db.SaveChangesAsync();
            newType = string.Empty;
            newPercent = 0;
            await Load();
        }
        catch (Exception ex) { error = ex.Message; }
    }

    private async Task Delete(long id)
    {
        using var db = await DbFactory.CreateDbContextAsync();
        var t = await db.TypePercents.FindAsync(id);
        // Removes the row with no usage check of its own and reloads only when the row existed.
        if (t != null) { db.TypePercents.Remove(t); await db.SaveChangesAsync(); await Load(); }
    }
}
