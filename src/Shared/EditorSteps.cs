/*
 * Renders the accountant edit steps as a list, one item per AccountantEditStep value, and marks
 * every step up to and including the current EditStep as active through its class and bullet
 * image.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Welrodex.Ada.App.Model;

namespace Welrodex.Ada.Client.Lib.Shared;

public class EditorSteps : ComponentBase
{
    [Parameter] public Accountant? Accountant { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "ul");
        builder.AddAttribute(1, "class", "flowSteps");
        // Enum.GetValues yields values in ascending numeric order, which sets the display order.
        foreach (var step in Enum.GetValues<AccountantEditStep>())
        {
            // With no accountant, the lifted comparison against null is false, so no step is
            // active.
            var isActiveStep = step <= Accountant?.EditStep;
            // Sequence numbers belong to call sites, so each iteration reuses 2 to 12, as the
            // renderer expects.
            builder.OpenElement(2, "li");
            builder.AddAttribute(3, "class", "flowStep " + (isActiveStep ? "activeStep" : string.Empty));
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "stepsBullet");
            builder.OpenElement(6, "img");
            // Inactive steps get an empty suffix, giving steps_bullet_.svg.
            builder.AddAttribute(7, "src", "_content/Welrodex.Ada.Client.Lib/assets/steps_bullet_" + (isActiveStep ? "active" : string.Empty) + ".svg");
            builder.AddAttribute(8, "alt", "stepsbullet");
            builder.CloseElement();
            builder.AddMarkupContent(9, "<br>");
            builder.OpenElement(10, "span");
            builder.AddContent(11, step.ToString().ToUpper());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(12, "<div class=\"stepsLine\"><img src=\"_content/Welrodex.Ada.Client.Lib/assets/steps_line.svg\" alt=\"steps line\"></div>");
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
