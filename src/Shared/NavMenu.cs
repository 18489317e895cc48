/*
 * Renders the top bar: a menu toggle button, the logo linking to the root and, on the right, the
 * LoginDisplay component. The toggle flips collapseNavMenu, and NavMenuCssClass turns that flag
 * into a suffix on the top row's class.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Welrodex.Ada.Client.Lib.Shared;

public class NavMenu : ComponentBase
{
    /// <summary>
    /// Starts true, so the first render uses the collapsed class.
    /// </summary>
    private bool collapseNavMenu = true;

    [Inject] private HttpClient Http { get; set; } = default!;

    [Inject] private NavigationManager NavigationManager { get; set; } = default!;

    /// <summary>
    /// The suffix gives "top-row-collapse" while collapsed and just "top-row-" when expanded.
    /// </summary>
    private string? NavMenuCssClass => collapseNavMenu ? "collapse" : null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "top-row row navbar navbar-dark top-row-" + NavMenuCssClass);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "logobundle col col-6 nowrap");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "title", "Navigation menu");
        builder.AddAttribute(7, "class", "navbar-toggler");
        // The event callback re-renders the component after ToggleNavMenu runs, so the row class
        // updates on each click.
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNavMenu));
        builder.AddMarkupContent(9, "<span><i class=\"oi oi-menu\" style=\"color:#000; font-size:23px; top: 0;\"></i></span>");
        builder.CloseElement();
        builder.AddMarkupContent(10, "<div class=\"header-logo\"><a class=\"navbar-brand\" href=\"/\"><img alt=\"Logo\" src=\"_content/Welrodex.Ada.Client.Lib/assets/big_logo.svg\" class=\"header-svg\"></a></div>");
        builder.CloseElement();
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "auth col col-6 right nowrap");
        builder.OpenComponent<LoginDisplay>(13);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void ToggleNavMenu()
    {
        collapseNavMenu = !collapseNavMenu;
    }

    protected override void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);
    }
}
