/*
 * The standard page layout: the NavMenu bar sits above the routed page body.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Welrodex.Ada.Client.Lib.Shared;

public class MainLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<NavMenu>(0);
        builder.CloseComponent();
        builder.AddContent(1, Body);
    }
}
