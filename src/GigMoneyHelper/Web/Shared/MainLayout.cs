using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace GigMoneyHelper.Web.Shared;

/// <summary>
/// Layout of every page and of the not-found text: links to the three pages above the body.
/// Built by hand like the pages.
/// </summary>
public class MainLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<nav class=\"navbar navbar-light bg-light mb-3\"><div class=\"container\"><a class=\"navbar-brand\" href=\"\">GigMoneyHelper</a>\r\n        <a class=\"nav-link\" href=\"\">Dashboard</a>\r\n        <a class=\"nav-link\" href=\"transactions\">Transactions</a>\r\n        <a class=\"nav-link\" href=\"types\">Types</a></div></nav>\r\n");
        builder.OpenElement(1, "main");
        builder.AddAttribute(2, "class", "container");
        builder.AddContent(3, Body);
        builder.CloseElement();
    }
}
